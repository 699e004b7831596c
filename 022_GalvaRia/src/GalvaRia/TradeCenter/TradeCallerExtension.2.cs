/*
 * Computes per-order margin and commission for a TradeCaller from contract data, quotes and
 * variety settings. The GetMargin overloads funnel into one Code_F-based method, which picks a
 * formula by product class. Futures use the contract margin ratios returned by GetContractMargin.
 * Commodity options add the underlying's one-lot margin, obtained by calling GetMargin again, to
 * the option premium. Stock options use a fixed-percentage rule on the underlying's previous
 * close, and CFFE options are either computed locally or queried from the counter, depending on
 * counter type. Quotes come from ITradeQuoteService, cached first and then real-time, and every
 * path needs the variety code to be present in VarietyManager.VarietyInfos.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// Holds only static extension and helper methods, and keeps no state of its own; all shared
    /// data is read through VarietyManager, ServiceLocator and the TradeCaller calls.
    /// </summary>
    public static class TradeCallerExtension
    {
        /// <summary>
        /// True only when the counter type is SelfBuild; every other counter type, HeBing included,
        /// counts as not simulated.
        /// </summary>
        public static bool IsSimulated(this TradeCaller tradeCaller)
        {
            if(tradeCaller.CounterType == CounterType.SelfBuild)
                return true;

            return false;
        }

        /// <summary>
        /// Returns true for any caller without reading its argument.
        /// </summary>
        public static bool IsGetContractInfosFromPrivotec(this TradeCaller tradeCaller)
        {
            return true;
        }

        /// <summary>
        /// 通用保证金计算方法
        /// </summary>
        /// <param name="symbol">合同编码</param>
        /// <param name="exchange">交易所代码</param>
        /// <param name="price">价格</param>
        /// <returns></returns>
        public static async Task<double> GetMargin(this TradeCaller tradeCaller, string symbol, Exchange_F exchange, double price, int volume, OrderSide side)
        {

            Code_F code = new Code_F(symbol, exchange);
            MarginInfo mg = await tradeCaller.GetMargin(symbol, exchange, price, volume).ConfigureAwait(false);
            // OrderSide.Buy takes the long margin, and any other side takes the short margin; both
            // are already multiplied by volume.
            return side == OrderSide.Buy ? mg.MarginLong : mg.MarginShort;
        }

        /// <summary>
        /// Converts symbol and exchange into a Code_F and forwards to the overload below, with the
        /// hedge flag defaulting to speculation.
        /// </summary>
        public static async Task<MarginInfo> GetMargin(this TradeCaller tradeCaller, string symbol, Exchange_F exchange, double price, int volume,HedgeFlag hedgeFlag = HedgeFlag.SPECULATION)
        {

            Code_F code = new Code_F(symbol, exchange);
            return await tradeCaller.GetMargin(code, price, volume, hedgeFlag).ConfigureAwait(false);
        }

        public static async Task<MarginInfo> GetMargin(this TradeCaller tradeCaller, Code_F code, double price, int volume, HedgeFlag hedgeFlag = HedgeFlag.SPECULATION)
        {

            // A fresh MarginInfo is returned unchanged by each early exit below, so callers see
            // the default long and short values rather than an exception.
            MarginInfo mg = new MarginInfo();

            if(tradeCaller == null)
                return mg;

            // The variety code must be a key of VarietyManager.VarietyInfos; the branches below
            // rely on it for the trade coefficient.
            string varietyCode = code.GetVarietyCode();
            if(!VarietyManager.VarietyInfos.ContainsKey(varietyCode))
                return mg;

            // A NaN price would carry through every formula, so it ends the calculation early.
            if(double.IsNaN(price))
                return mg;

            //现货没有保证金
            if(code.ProductClass == ProductClass.Currency)
                return mg;

            // The option branches return per-lot figures, which are multiplied by volume at the
            // end of this method like the futures figures.
            if(code.ProductClass == ProductClass.Option)
            {
                //期权保证金
                if(code.Exchange == Exchange_F.CFFE)
                {
                    //中金所期权保证金要靠接口查
                    mg = await GetCFFEXOptionMargin(tradeCaller, code.InstrumentId, code.Exchange, price, hedgeFlag).ConfigureAwait(false);
                }
                else
                {
                    mg = await GetOptionMargin(tradeCaller, code, price, hedgeFlag).ConfigureAwait(false);
                }
            }
            else if(code.ProductClass == ProductClass.StockOption)
            {
                //股票期权保证金
                mg = await GetStockOptionMargin(tradeCaller, code, price).ConfigureAwait(false);
            }
            else
            {
                VarietyInfo varietyInfo = VarietyManager.VarietyInfos[varietyCode];
                //期货保证金
                ContractMargin varietyMargin = await tradeCaller.GetContractMargin(code, hedgeFlag).ConfigureAwait(false);
                if(varietyMargin == null)
                    return mg;

                //套保情形下单子保证金
                if(varietyMargin.LongMarginRatioByVolume > 0)
                    mg.MarginLong = VarietyManager.GetTradeCoefficient(code) * varietyMargin.LongMarginRatioByVolume;

                if(varietyMargin.ShortMarginRatioByVolume > 0)
                    mg.MarginShort = VarietyManager.GetTradeCoefficient(code) * varietyMargin.ShortMarginRatioByVolume;

                // Example: price 400, trade coefficient 1000 and a money ratio of 0.08 give 400 *
                // 1000 * 0.08 = 32000 per lot; with volume 2, the final step below makes this
                // 64000.
                if(varietyMargin.LongMarginRatioByMoney > 0)
                    mg.MarginLong = price * VarietyManager.GetTradeCoefficient(code) * varietyMargin.LongMarginRatioByMoney;

                if(varietyMargin.ShortMarginRatioByMoney > 0)
                    mg.MarginShort = price * VarietyManager.GetTradeCoefficient(code) * varietyMargin.ShortMarginRatioByMoney;
            }

            // Scaling by volume happens once, after all branches, so the option helpers must
            // return values for one lot.
            mg.MarginLong *= volume;
            mg.MarginShort *= volume;

            return mg;
        }

        /// <summary>
        /// 获取合约统一保证金
        /// </summary>
        /// <param name="code"></param>
        /// <param name="hedgeFlag">保值类型</param>
        /// <returns></returns>
        public static async Task<ContractMargin> GetContractMargin(this TradeCaller tradeCaller, Code_F code, HedgeFlag hedgeFlag = HedgeFlag.SPECULATION)
        {
            // Queries the counter for margin ratios, keyed by instrument, exchange, product class
            // and hedge flag.
            ResultInfo<List<ContractMargin>> resultInfo = await tradeCaller.GetContractMargin(new GetContractMarginArg()
            {
                Symbol = code.InstrumentId,
                Exchange = code.Exchange,
                ProductClass = code.ProductClass,
                HedgeFlag = hedgeFlag
            }).ConfigureAwait(false);

            // An error or missing data gives null, and an empty list gives null through
            // FirstOrDefault; GetMargin then returns an empty MarginInfo.
            if(resultInfo.IsError || resultInfo.Data == null)
                return null;

            return resultInfo.Data.FirstOrDefault();
        }

        /// <summary>
        /// 取期权保证金
        /// </summary>
        /// <param name="code"></param>
        /// <param name="price">指定期权价格</param>
        /// <param name="hedgeFlag">保值类型</param>
        /// <returns></returns>
        public static async Task<MarginInfo> GetOptionMargin(TradeCaller tradeCaller, Code_F code, double price, HedgeFlag hedgeFlag = HedgeFlag.SPECULATION)
        {
            // Needs the variety info, a quote for the option and a quote for its underlying; if
            // any of them is missing, an empty MarginInfo comes back.
            string varietyCode = code.GetVarietyCode();
            if(!VarietyManager.VarietyInfos.TryGetValue(varietyCode, out VarietyInfo varietyInfo))
                return new MarginInfo();

            QuoteInfo quote = await GetQuoteInfo(code.InstrumentId, code.Exchange).ConfigureAwait(false);
            if(quote == null)
                return new MarginInfo();

            QuoteInfo targetQuote = null;
            if(code.TargetContract != null)
                targetQuote = await GetQuoteInfo(code.TargetContract.InstrumentId, code.TargetContract.Exchange).ConfigureAwait(false);

            if(targetQuote == null)
                return new MarginInfo();

            // A NaN previous settlement is written back as 0 on the returned quote object, so the
            // premium term cannot make the short margin NaN.
            if(double.IsNaN(quote.PreSettlementPx))
                quote.PreSettlementPx = 0;

            // The long side pays only the premium at the given price, while the short side starts
            // from the premium at the previous settlement.
            double marginLong = price * VarietyManager.GetTradeCoefficient(code);
            double marginShort = quote.PreSettlementPx * VarietyManager.GetTradeCoefficient(code);


            double fx = GetOptionMoney(code, varietyInfo, targetQuote.PreSettlementPx);

            // Computes the underlying's one-lot margin by calling GetMargin again, using the
            // underlying's previous settlement, and takes its long value.
            MarginInfo targetMarginInfo = await tradeCaller.GetMargin(code.TargetContract.InstrumentId, code.TargetContract.Exchange, targetQuote.PreSettlementPx, 1, hedgeFlag).ConfigureAwait(false);
            double margin = targetMarginInfo.MarginLong;
            // Example: previous settlement 50 with coefficient 10 gives a premium of 500;
            // underlying margin 3000 and out-of-the-money value 400 give max(3000 - 200, 1500) =
            // 2800, so the short margin is 3300.
            double mg = marginShort + Math.Max(margin - fx / 2, margin / 2);

            return new MarginInfo()
            {
                MarginLong = marginLong,
                MarginShort = mg
            };
        }

        /// <summary>
        /// 取股票期权保证金，昨结算价与标的昨收盘价取自行情
        /// </summary>
        /// <param name="code"></param>
        /// <param name="price">指定期权价格</param>
        /// <returns></returns>
        public static async Task<MarginInfo> GetStockOptionMargin(TradeCaller tradeCaller, Code_F code, double price)
        {
            // Reads the option's previous settlement and the underlying's previous close from
            // quotes, then delegates to the formula overload below.
            string varietyCode = code.GetVarietyCode();
            if(!VarietyManager.VarietyInfos.TryGetValue(varietyCode, out VarietyInfo varietyInfo))
                return new MarginInfo();

            QuoteInfo quote = await GetQuoteInfo(code.InstrumentId, code.Exchange).ConfigureAwait(false);
            if(quote == null)
                return new MarginInfo();

            QuoteInfo targetQuote = null;
            if(code.TargetContract != null)
                targetQuote = await GetQuoteInfo(code.TargetContract.InstrumentId, code.TargetContract.Exchange).ConfigureAwait(false);

            if(targetQuote == null)
                return new MarginInfo();

            // Zeroes a NaN previous settlement on the quote object before it is passed on as the
            // premium.
            if(double.IsNaN(quote.PreSettlementPx))
                quote.PreSettlementPx = 0;

            return await GetStockOptionMargin(tradeCaller, code, price, quote.PreSettlementPx, targetQuote.PreClosePx).ConfigureAwait(false);
        }

        /// <summary>
        /// 股票期权保证金算法
        /// </summary>
        /// <param name="code"></param>
        /// <param name="price">指定期权价格</param>
        /// <param name="optionPreSettlementPx">期权昨结算价</param>
        /// <param name="futurePreClosePx">标的合约昨收盘价</param>
        /// <returns></returns>
        public static Task<MarginInfo> GetStockOptionMargin(TradeCaller tradeCaller, Code_F code, double price, double optionPreSettlementPx, double futurePreClosePx)
        {
            string varietyCode = code.GetVarietyCode();
            if(!VarietyManager.VarietyInfos.TryGetValue(varietyCode, out VarietyInfo varietyInfo))
                return Task.FromResult<MarginInfo>(default);

            double marginLong = price * VarietyManager.GetTradeCoefficient(code);
            double marginShort = 0;
            // The out-of-the-money amount reduces the 12% term, and 7% of the underlying's
            // previous close acts as its floor.
            if(code.OptionSide == OptionSide.Call)
            {
                double optionExecuteValue = Math.Max(code.ExecutePrice - futurePreClosePx, 0);
                // Example of a call: strike 3.0, previous close 2.8, settlement 0.05, coefficient
                // 10000. Out-of-the-money amount 0.2 gives max(0.336 - 0.2, 0.196) = 0.196, so
                // (0.05 + 0.196) * 10000 = 2460.
                marginShort = (optionPreSettlementPx + Math.Max(0.12 * futurePreClosePx - optionExecuteValue, 0.07 * futurePreClosePx)) * VarietyManager.GetTradeCoefficient(code);
            }
            else
            {
                double optionExecuteValue = Math.Max(futurePreClosePx - code.ExecutePrice, 0);
                // A put's short margin is capped at the strike price. Example: strike 3.0 and
                // previous close 2.8 give an out-of-the-money amount of 0, so min(0.05 + 0.336,
                // 3.0) * 10000 = 3860.
                marginShort = Math.Min((optionPreSettlementPx + Math.Max(0.12 * futurePreClosePx - optionExecuteValue, 0.07 * futurePreClosePx)), code.ExecutePrice) * VarietyManager.GetTradeCoefficient(code);
            }

            return Task.FromResult<MarginInfo>(new MarginInfo()
            {
                MarginLong = marginLong,
                MarginShort = marginShort
            });
        }

        /// <summary>
        /// 按指定昨结算价获取期权保证金
        /// </summary>
        /// <param name="tradeCaller"></param>
        /// <param name="code"></param>
        /// <param name="price">指定期权价格</param>
        /// <param name="optionPreSettlementPx">期权昨结算价</param>
        /// <param name="futurePreSettlementPx">标的合约昨结价</param>
        /// <returns></returns>
        public static async Task<MarginInfo> GetOptionMarginAsync(TradeCaller tradeCaller, Code_F code, double price, double optionPreSettlementPx, double futurePreSettlementPx, HedgeFlag hedgeFlag = HedgeFlag.SPECULATION)
        {
            // Uses the same formula as GetOptionMargin, but takes both previous settlements from
            // the arguments instead of from quotes. code.TargetContract must be non-null, because
            // it is dereferenced without a check.
            string varietyCode = code.GetVarietyCode();
            if(!VarietyManager.VarietyInfos.TryGetValue(varietyCode, out VarietyInfo varietyInfo))
                return new MarginInfo();

            double marginLong = price * VarietyManager.GetTradeCoefficient(code);
            double marginShort = optionPreSettlementPx * VarietyManager.GetTradeCoefficient(code);

            double fx = GetOptionMoney(code, varietyInfo, futurePreSettlementPx);

            // The underlying's one-lot margin is computed at the supplied previous settlement, so
            // the result does not depend on live quotes for either side.
            MarginInfo targetMarginInfo = await tradeCaller.GetMargin(code.TargetContract.InstrumentId, code.TargetContract.Exchange, futurePreSettlementPx, 1, hedgeFlag).ConfigureAwait(false);
            double margin = targetMarginInfo.MarginLong;
            double mg = marginShort + Math.Max(margin - fx / 2, margin / 2);

            return new MarginInfo()
            {
                MarginLong = marginLong,
                MarginShort = mg
            };
        }

        /// <summary>
        /// 获取中金所的期权保证金，自建及合并柜台按指定的昨结算价计算
        /// </summary>
        /// <param name="tradeCaller"></param>
        /// <param name="symbol"></param>
        /// <param name="exchange"></param>
        /// <param name="price">指定期权价格</param>
        /// <param name="optionPreSettlementPx">期权昨结算价</param>
        /// <param name="futurePreClosePx">标的合约昨收盘价</param>
        /// <param name="hedgeFlag"></param>
        /// <returns></returns>
        public static async Task<MarginInfo> GetCFFEXOptionMarginAsync(TradeCaller tradeCaller, string symbol, Exchange_F exchange, double price, double optionPreSettlementPx, double futurePreClosePx, HedgeFlag hedgeFlag = HedgeFlag.SPECULATION)
        {
            // Parses the symbol itself; an invalid code or an unknown variety returns an empty
            // MarginInfo.
            MarginInfo mg = new MarginInfo();
            Code_F code = new Code_F(symbol, exchange);
            if(code.IsBad)
                return mg;

            string varietyCode = code.GetVarietyCode();
            if(!VarietyManager.VarietyInfos.ContainsKey(varietyCode))
                return mg;

            VarietyInfo varietyInfo = VarietyManager.VarietyInfos[varietyCode];

            // SelfBuild and HeBing counters compute the margin locally from the supplied prices,
            // and all other counters ask the counter.
            if(tradeCaller.CounterType == CounterType.SelfBuild || tradeCaller.CounterType == CounterType.HeBing)
                return await CalcCFFEXOptionMargin(tradeCaller, code, varietyInfo, price, optionPreSettlementPx, futurePreClosePx).ConfigureAwait(false);

            return await QueryCFFEXOptionMargin(tradeCaller, code, symbol, price, hedgeFlag).ConfigureAwait(false);
        }

        /// <summary>
        /// 通过接口查询中金所期权保证金
        /// </summary>
        private static async Task<MarginInfo> QueryCFFEXOptionMargin(TradeCaller tradeCaller, Code_F code, string symbol, double price, HedgeFlag hedgeFlag)
        {
            // Sends the given price as InputPrice, so the counter's fixed and minimum margins
            // match that price.
            ResultInfo<List<OptionTradeCost>> resultInfo = await tradeCaller.GetCFFEXOptionMargin(
                new GetOptionTradeCostArg()
                {
                    Symbol = symbol,
                    InputPrice = price,
                    Exchange = code.Exchange,
                    HedgeFlag = hedgeFlag
                }).ConfigureAwait(false);

            // An error, null data or an empty list all give an empty MarginInfo.
            if(resultInfo.IsError || resultInfo.Data == null || resultInfo.Data.Count == 0)
                return new MarginInfo();

            OptionTradeCost cost = resultInfo.Data.First();
            // Example: price 20 and coefficient 100 give a long margin of 2000; FixedMargin 5000
            // and MiniMargin 6000 give a short margin of max(7000, 6000) = 7000.
            double longMargin = VarietyManager.GetTradeCoefficient(code) * price;
            return new MarginInfo()
            {
                MarginLong = longMargin,
                MarginShort = Math.Max(longMargin + cost.FixedMargin, cost.MiniMargin)
            };
        }

        /// <summary>
        /// 按昨结算价本地计算中金所期权保证金
        /// </summary>
        /// <param name="price">指定期权价格</param>
        /// <param name="optionPreSettlementPx">期权昨结算价</param>
        /// <param name="futurePreClosePx">标的合约昨收盘价</param>
        private static async Task<MarginInfo> CalcCFFEXOptionMargin(TradeCaller tradeCaller, Code_F code, VarietyInfo varietyInfo, double price, double optionPreSettlementPx, double futurePreClosePx)
        {
            // NaN prices are treated as 0 in this method, so missing quotes lower the margin
            // rather than producing NaN.
            MarginInfo mg = new MarginInfo();
            double tradeCoefficient = VarietyManager.GetTradeCoefficient(code);

            double premium = (double.IsNaN(optionPreSettlementPx) ? 0 : optionPreSettlementPx) * tradeCoefficient;
            // The long margin is set before the contract-margin lookup, so a null lookup still
            // returns it, with the short margin left at its default.
            mg.MarginLong = price * tradeCoefficient;

            double underlyingPx = double.IsNaN(futurePreClosePx) ? 0 : futurePreClosePx;
            double otmValue = GetOptionMoney(code, varietyInfo, underlyingPx);

            // Looks up the option's own contract margin with the default speculation flag, and
            // uses its long money ratio for the underlying's margin.
            ContractMargin contractMargin = await tradeCaller.GetContractMargin(code).ConfigureAwait(false);
            if(contractMargin == null)
                return mg;

            double ratio = contractMargin.LongMarginRatioByMoney;
            double underlyingMargin = underlyingPx * tradeCoefficient * ratio;
            // Example of a call: underlying 4000, coefficient 100 and ratio 0.1 give 40000; strike
            // 4200 gives an out-of-the-money value of 20000, so max(20000, 20000) plus a premium
            // of 3000 gives 23000.
            if(code.OptionSide == OptionSide.Call)
                mg.MarginShort = premium + Math.Max(underlyingMargin - otmValue, 0.5 * underlyingMargin);
            else
                mg.MarginShort = premium + Math.Max(underlyingMargin - otmValue, 0.5 * code.ExecutePrice * tradeCoefficient * ratio);

            return mg;
        }

        /// <summary>
        /// 从行情取昨结算价后本地计算中金所期权保证金
        /// </summary>
        private static async Task<MarginInfo> CalcCFFEXOptionMargin(TradeCaller tradeCaller, Code_F code, VarietyInfo varietyInfo, double price)
        {
            // NaN marks a missing quote; the overload above turns it into 0.
            double optionPreSettlementPx = double.NaN;
            double futurePreClosePx = double.NaN;

            QuoteInfo quote = await GetQuoteInfo(code.InstrumentId, code.Exchange).ConfigureAwait(false);
            if(quote != null)
                optionPreSettlementPx = quote.PreSettlementPx;

            QuoteInfo targetQuote = null;
            if(code.TargetContract != null)
                targetQuote = await GetQuoteInfo(code.TargetContract.InstrumentId, code.TargetContract.Exchange).ConfigureAwait(false);

            if(targetQuote != null)
                futurePreClosePx = targetQuote.PreClosePx;

            // Takes the option's previous settlement and the underlying's previous close from
            // quotes, then reuses the local formula.
            return await CalcCFFEXOptionMargin(tradeCaller, code, varietyInfo, price, optionPreSettlementPx, futurePreClosePx);
        }

        /// <summary>
        /// 获取中金所的期权保证金
        /// </summary>
        /// <param name="tradeCaller"></param>
        /// <param name="symbol"></param>
        /// <param name="exchange"></param>
        /// <param name="price"></param>
        /// <param name="hedgeFlag"></param>
        /// <returns></returns>
        public static async Task<MarginInfo> GetCFFEXOptionMargin(TradeCaller tradeCaller, string symbol, Exchange_F exchange, double price, HedgeFlag hedgeFlag = HedgeFlag.SPECULATION)
        {
            // Routes like GetCFFEXOptionMarginAsync, but its local path reads prices from quotes
            // instead of arguments.
            MarginInfo mg = new MarginInfo();
            Code_F code = new Code_F(symbol, exchange);
            if(code.IsBad)
                return mg;

            string varietyCode = code.GetVarietyCode();
            if(!VarietyManager.VarietyInfos.ContainsKey(varietyCode))
                return mg;

            VarietyInfo varietyInfo = VarietyManager.VarietyInfos[varietyCode];

            // Only SelfBuild and HeBing counters skip the counter query.
            if(tradeCaller.CounterType == CounterType.SelfBuild || tradeCaller.CounterType == CounterType.HeBing)
                return await CalcCFFEXOptionMargin(tradeCaller, code, varietyInfo, price).ConfigureAwait(false);

            ResultInfo<List<OptionTradeCost>> resultInfo = await tradeCaller.GetCFFEXOptionMargin(
                new GetOptionTradeCostArg()
                {
                    Symbol = symbol,
                    InputPrice = price,
                    Exchange = code.Exchange,
                    HedgeFlag = hedgeFlag
                }).ConfigureAwait(false);

            if(resultInfo.IsError || resultInfo.Data == null || resultInfo.Data.Count == 0)
                return new MarginInfo();

            double marginLong = VarietyManager.GetTradeCoefficient(code) * price;
            OptionTradeCost optionTradeCost = resultInfo.Data.First();
            // The short margin is the premium plus the counter's fixed margin, raised to at least
            // the counter's minimum margin.
            double marginShort = Math.Max(marginLong + optionTradeCost.FixedMargin, optionTradeCost.MiniMargin);
            return new MarginInfo()
            {
                MarginLong = marginLong,
                MarginShort = marginShort
            };
        }


        /// <summary>
        /// Returns the out-of-the-money value in money terms; at-the-money and in-the-money options
        /// give 0.
        /// </summary>
        private static double GetOptionMoney(Code_F code, VarietyInfo varietyInfo, double futurePreSettlementPx)
        {
            if(GetOptionMoneyType(code, futurePreSettlementPx) != OptionMoneyType.OTM)
                return 0;

            // Example: strike 4200 and a call's underlying at 4000 with coefficient 100 give |4200
            // - 4000| * 100 = 20000.
            return Math.Abs(code.ExecutePrice - futurePreSettlementPx) * VarietyManager.GetTradeCoefficient(code);
        }

        /// <summary>
        /// 获取手续费
        /// </summary>
        /// <param name="obj">输入参数对象</param>
        /// <returns>异步任务</returns>
        /// <remarks>
        /// <para>从TradeCenter获取手续费数据，并计算手续费</para>
        /// </remarks>
        public static async Task<double> GetCommision(this TradeCaller tradeCaller, OrderInfo obj)
        {
            // Fetches the contract's commission rates and uses the first entry. No data gives 0;
            // IsError is not checked, only Data.
            ResultInfo<List<ContractCommision>> resultInfo = await tradeCaller.GetContractCommision(new()
            {
                Symbol = obj.Symbol,
                Exchange = obj.Exchange,
            }).ConfigureAwait(false);

            if(resultInfo.Data != null && resultInfo.Data.Count > 0)
            {
                // Passes null for isCloseToday, so only an explicit Offset.CloseToday is charged
                // close-today rates.
                return CalCommision(obj.Symbol, obj.Exchange, resultInfo.Data.First(), obj.Price, obj.Quantity, obj.Offset, null);
            }

            return 0;
        }


        /// <summary>
        /// 获取手续费
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static async Task<double> GetCommision(this TradeCaller tradeCaller, TransactionInfo obj, bool? isCloseToday)
        {
            // Same lookup as the OrderInfo overload. isCloseToday = true lets a plain Close be
            // charged close-today rates.
            ResultInfo<List<ContractCommision>> resultInfo = await tradeCaller.GetContractCommision(new()
            {
                Symbol = obj.Symbol,
                Exchange = obj.Exchange,
            }).ConfigureAwait(false);

            if(resultInfo.Data != null && resultInfo.Data.Count > 0)
            {
                return CalCommision(obj.Symbol, obj.Exchange, resultInfo.Data.First(), obj.Price, obj.Volume, obj.Offset, isCloseToday);
            }

            return 0;
        }

        /// <summary>
        /// 计算手续费
        /// 手续费计算公式：
        /// 开仓手续费 ：(价格 × 合约手数 × 合约乘数 × 开仓费率)+（合约手数 × 开仓费用值）
        /// 平仓手续费 ：(价格 × 合约手数 × 合约乘数 × 平仓费率)+（合约手数 × 平仓费用值）
        /// 平今仓手续费 ：(价格 × 合约手数 × 合约乘数 × 平今仓费率)+（合约手数 × 平今仓费用值）
        /// 
        /// 示例：以开仓黄金某个合约为例
        /// 黄金合约乘数 1000
        /// 开仓金额比例 0.0002
        /// 开仓手数值 5
        /// (400*1*1000*0.0002)+(1*5)
        /// </summary>
        public static double CalCommision(string symbol,Exchange_F exchange, ContractCommision commision, double price, int vol, Offset offset, bool? isCloseToday)
        {
            // A null rate record, zero or negative volume, or an unknown variety all give 0.
            if(commision == null || vol <= 0)
                return 0;

            Code_F code = new Code_F(symbol, exchange);
            string varietyCode = code.GetVarietyCode();
            if(!VarietyManager.VarietyInfos.TryGetValue(varietyCode, out VarietyInfo varietyInfo))
                return 0;

            // Case order matters: Open is matched first and ignores isCloseToday, and the guarded
            // case catches any other offset when isCloseToday is true, before Close is tried.
            switch(offset)
            {
                case Offset.Open:
                    // With the example above (price 400, volume 1, coefficient 1000, money ratio
                    // 0.0002, volume ratio 5), the open fee is 1 * (5 + 80) = 85.
                    return vol * (commision.OpenRatioByVolume + price * VarietyManager.GetTradeCoefficient(code) * commision.OpenRatioByMoney);
                case Offset.CloseToday:
                case Offset _ when isCloseToday.GetValueOrDefault():
                    //平仓当日
                    return vol * (commision.CloseTodayRatioByVolume + price * VarietyManager.GetTradeCoefficient(code) * commision.CloseTodayRatioByMoney);
                case Offset.Close:
                    //平仓隔日
                    return vol * (commision.CloseRatioByVolume + price * VarietyManager.GetTradeCoefficient(code) * commision.CloseRatioByMoney);
            }

            // Offsets that match no case, and are not marked close-today, are charged nothing.
            return 0;
        }


        /// <summary>
        /// 获取期权的价值判断
        /// </summary>
        /// <param name="code"></param>
        /// <param name="price"></param>
        /// <returns></returns>
        public static OptionMoneyType GetOptionMoneyType(Code_F code, double price)
        {
            // Any product that is not an option counts as out of the money.
            if(code.ProductClass != ProductClass.Option && code.ProductClass != ProductClass.StockOption)
                return OptionMoneyType.OTM;

            // At the money only on exact equality of the doubles.
            if(code.ExecutePrice == price)
                return OptionMoneyType.ATM;

            // Calls are in the money above the strike, puts below it, and an option side that is
            // neither is treated as out of the money.
            if(code.OptionSide == OptionSide.Call)
            {
                return price > code.ExecutePrice ? OptionMoneyType.ITM : OptionMoneyType.OTM;
            }
            else if(code.OptionSide == OptionSide.Put)
            {
                return price < code.ExecutePrice ? OptionMoneyType.ITM : OptionMoneyType.OTM;
            }

            return OptionMoneyType.OTM;
        }

        /// <summary>
        /// Tries the service's cached quote first and falls back to awaiting a real-time quote;
        /// callers treat a null result as having no quote.
        /// </summary>
        private static async Task<QuoteInfo> GetQuoteInfo(string key, Exchange_F exchange)
        {
            ITradeQuoteService servive = ServiceLocator.GetService<ITradeQuoteService>();
            if(servive.GetQuoteInfo(key, exchange, out QuoteInfo quote))
                return quote;

            return await servive.GetRealTimeQuote(key, exchange).ConfigureAwait(false);
        }
    }
}
