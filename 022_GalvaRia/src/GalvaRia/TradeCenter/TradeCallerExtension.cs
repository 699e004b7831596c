/*
 * Computes order margin (long and short) and commission for futures and options, plus the
 * moneyness and out-of-the-money value those formulas need. The Code_F overload of GetMargin is
 * the dispatcher: it checks the caller, the variety registry and the price, then picks futures
 * ratios from the counter, a counter or simulated calculation for CFFEX options, an
 * underlying-based formula for other exchanges' options, or a fixed-percentage formula for stock
 * options, and finally scales by volume. Non-CFFEX option seller margin calls GetMargin again for
 * the underlying at volume 1, so that path depends on the futures branch. Quotes come from the
 * quote service, and contract multipliers and variety lookups come from VarietyManager.
 */
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using Discovery = GalvaRia.ServiceBase.Instruments.VarietyManager;

namespace GalvaRia.TradeCenter;

/// <summary>
/// 合约
/// </summary>
public static class TradeCallerExtension
{
    /// <summary>
    /// 是否是模拟系统
    /// </summary>
    /// <param name="tradeCaller"></param>
    /// <returns></returns>
    public static bool IsMoNi(this TradeCaller tradeCaller)
    {
        // Only the Module counter type counts here; the CFFEX option paths below also send the
        // Green counter type to the local calculation.
        if (tradeCaller.CounterType == CounterType.Module)
        {
            // The caller is a Module counter.
            return true;
        }
        // Any other counter type.
        return false;
    }





    /// <summary>
    /// 是否从HEVO获取合约信息
    /// </summary>
    /// <param name="tradeCaller"></param>
    /// <returns></returns>
    public static bool IsGetContractInfosFromPrivotec(this TradeCaller tradeCaller)
    {
        //不管什么柜台，都从Hevo获取合约信息
        return true;
    }
    #region Margin
    /// <summary>
    /// 获取多空的保证金
    /// </summary>
    /// <param name="symbol"></param>
    /// <param name="exchange"></param>
    /// <param name="price"></param>
    /// <param name="volume"></param>
    /// <param name="side"></param>
    /// <returns></returns>
    public static async Task<double> GetMargin(this TradeCaller tradeCaller, string symbol, Exchange_F exchange, double price, int volume, OrderSide side)
    {
        // Builds a Code_F from the symbol and exchange; the call below still passes the raw symbol
        // and exchange.
        Code_F code = new(symbol, exchange);
        // Goes through the string overload with the default Speculation hedge flag, so the result
        // is already multiplied by volume.
        var marginInfo = await GetMargin(tradeCaller, symbol, exchange, price, volume).ConfigureAwait(false);
        // Buy takes the long margin; Sell and any other side value take the short margin.
        return side == OrderSide.Buy ? marginInfo.MarginLong : marginInfo.MarginShort;
    }

    /// <summary>
    /// 获取多空的保证金
    /// </summary>
    /// <param name="symbol">合约</param>
    /// <param name="exchange">交易所</param>
    public static async Task<MarginInfo> GetMargin(this TradeCaller tradeCaller, string symbol, Exchange_F exchange, double price, int volume, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
    {
        // Only builds the Code_F; every check and calculation happens in the Code_F overload.
        var code = new Code_F(symbol, exchange);
        // Forwards the hedge flag so the futures branch queries the counter's ratios for the same
        // hedge type.
        return await GetMargin(tradeCaller, code, price, volume, hedgeFlag).ConfigureAwait(false);
    }
    /// <summary>
    /// 获取多空的保证金
    /// </summary>
    /// <param name="symbol">合约</param>
    /// <param name="exchange">交易所</param>
    public static async Task<MarginInfo> GetMargin(this TradeCaller tradeCaller, Code_F code, double price, int volume, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
    {
        // Each early return below hands back this fresh instance unchanged rather than null.
        MarginInfo marginEntity = new();
        // A null caller gives an empty result instead of throwing.
        if (tradeCaller == null)
        {
            return marginEntity;
        }

        // Registry lookups are keyed by the variety code without the contract month, so one entry
        // serves all months of a product.
        string code_no_month = code.GetVarietyCode();
        //验证参数的正确性
        if (!Discovery.VarietyInfos.ContainsKey(code_no_month))
        {
            // The variety is not in the registry.
            return marginEntity;
        }
        // A NaN price would turn every product below into NaN, so it returns the empty result
        // instead.
        if (double.IsNaN(price))
        {
            return marginEntity;
        }
        // Stocks get no margin here.
        if (code.ProductClass == ProductClass.Stock)
        {
            return marginEntity;
        }
        // Options go to CFFEX or non-CFFEX logic; these sub-results still pass through the volume
        // multiplication at the end.
        if (code.ProductClass == ProductClass.Option)
        {
            // Non-CFFEX options are priced from the underlying futures margin and the quotes.
            if (code.Exchange != Exchange_F.CFFEX)
            {
                // Seller margin here calls GetMargin again for the underlying contract.
                marginEntity = await GetOptionMargin(tradeCaller, code, price, hedgeFlag).ConfigureAwait(false);
            }
            else
            {
                // CFFEX options use the counter's answer, or a local formula for simulated and
                // Green counters.
                marginEntity = await GetCFFEXOptionMargin(tradeCaller, code.InstrumentId, code.Exchange, price, hedgeFlag).ConfigureAwait(false);
            }
        }
        else if (code.ProductClass == ProductClass.StockOption)        //股指期权
        {
            // Stock options take the three-argument overload, which reads both prices from quotes.
            marginEntity = await GetStockOptionMargin(tradeCaller, code, price).ConfigureAwait(false);
        }
        else
        {
            // Futures and any other product class fall through to ratio-based margin from the
            // counter.
            var variety = Discovery.VarietyInfos[code_no_month];
            // Null means the counter query failed or returned no rows.
            ContractMargin? one_tradeCost = await GetContractMargin(tradeCaller, code, hedgeFlag).ConfigureAwait(false);
            if (one_tradeCost is null)
            {
                // No ratio row from the counter, so no margin can be computed.
                return marginEntity;
            }
            // Per-lot fixed margin: contract multiplier times the by-volume ratio.
            if (one_tradeCost.LongMarginRatioByVolume > 0)
            {
                // Long side, by volume.
                marginEntity.MarginLong = Discovery.GetTradeCoefficient(code) * one_tradeCost.LongMarginRatioByVolume;
            }
            // Short side, by volume.
            if (one_tradeCost.ShortMarginRatioByVolume > 0)
            {
                // Short side, by volume.
                marginEntity.MarginShort = Discovery.GetTradeCoefficient(code) * one_tradeCost.ShortMarginRatioByVolume;
            }
            // By-money ratios are checked after by-volume ones, so a positive money ratio
            // overwrites the by-volume figure. Example: price 4000, multiplier 10, ratio 0.1 gives
            // 4000 per lot.
            if (one_tradeCost.LongMarginRatioByMoney > 0)
            {
                // Long side, by money.
                marginEntity.MarginLong = price * Discovery.GetTradeCoefficient(code) * one_tradeCost.LongMarginRatioByMoney;
            }
            // Short side, by money.
            if (one_tradeCost.ShortMarginRatioByMoney > 0)
            {
                // Short side, by money.
                marginEntity.MarginShort = price * Discovery.GetTradeCoefficient(code) * one_tradeCost.ShortMarginRatioByMoney;
            }
        }
        // Turns the per-lot figure into the order total for every branch. Example: 4000 per lot at
        // volume 3 gives 12000.
        marginEntity.MarginLong *= volume;
        // The short side is scaled by volume the same way.
        marginEntity.MarginShort *= volume;

        // Returns the scaled long and short margin.
        return marginEntity;
    }






    /// <summary>
    /// 合约的保证金
    /// </summary>
    public static async Task<ContractMargin?> GetContractMargin(this TradeCaller tradeCaller,  Code_F code, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
    {
        // Asks the counter for ratio rows matching the symbol, exchange, product class and hedge
        // flag.
        var result = await tradeCaller.GetContractMargin(new()
        {
            Symbol = code.InstrumentId,
            Exchange = code.Exchange,
            ProductClass = code.ProductClass,
            HedgeFlag = hedgeFlag,
        }).ConfigureAwait(false);

        // Errors and missing data both become null, which callers treat as no margin available.
        if (result.IsError || result.Data is null)
        {
            // The query failed or returned no data.
            return null;
        }

        // Only the first row is used; an empty list also yields null.
        return result.Data.FirstOrDefault();
    }

    /// <summary>
    /// 获得行情，缓存没有就主动请求,加入缓存
    /// </summary>
    /// <param name="symbol"></param>
    /// <param name="exchange"></param>
    /// <returns></returns>
    private static async Task<QuoteInfo?> GetQuoteOrRequestAsync(string symbol, Exchange_F exchange)
    {
        // The quote service is resolved from the service locator on each call.
        var qs = ServiceLocator.GetService<ITradeQuoteService>();
        // A quote found locally is returned without a network request.
        if (qs.GetQuoteInfo(symbol, exchange, out QuoteInfo? quote))
        {
            // Quote found by the local lookup.
            return quote;
        }
        else
        {
            // Otherwise requests a real-time quote, which may still be null.
            return await qs.GetRealTimeQuote(symbol, exchange).ConfigureAwait(false);
        }
    }
    #region 股指期权保证金
    /// <summary>
    /// 股票期权的保证金
    /// </summary>
    /// <param name="code"></param>
    /// <param name="price">委托价格</param>
    /// <returns></returns>
    public static Task<MarginInfo> GetStockOptionMargin(TradeCaller tradeCaller, Code_F code, double price, double optionPreSettlementPx, double futurePreClosePx)
    {
        // Same formula as the three-argument overload, but the caller supplies the option
        // pre-settlement and underlying pre-close prices instead of reading quotes.
        if (!Discovery.VarietyInfos.TryGetValue(code.GetVarietyCode(), out VarietyInfo? variety))
        {
            // Unknown variety gives the default MarginInfo.
            return Task.FromResult<MarginInfo>(default);
        }
        // Buyer pays the order price times the multiplier.
        double long_value = price * Discovery.GetTradeCoefficient(code);
        // Seller margin is set by one of the two branches below.
        double short_value;
        // Call and put use mirrored out-of-the-money amounts.
        if (code.OptionSide == OptionSide.Call)
        {
            // Amount by which the strike exceeds the underlying pre-close, floored at zero.
            double put_out_value = Math.Max(code.ExecutePrice - futurePreClosePx, 0);
            // Per-unit seller margin is the pre-settlement plus the larger of 0.12·S minus that
            // amount and 0.07·S, where S is the underlying pre-close, then times the multiplier.
            short_value = (optionPreSettlementPx + Math.Max(0.12 * futurePreClosePx - put_out_value, 0.07 * futurePreClosePx)) * Discovery.GetTradeCoefficient(code);
        }
        else
        {
            // Amount by which the underlying pre-close exceeds the strike, floored at zero.
            double put_async_out_value = Math.Max(futurePreClosePx - code.ExecutePrice, 0);
            // Same structure as the call branch, but capped at the strike before the multiplier is
            // applied.
            short_value = Math.Min(optionPreSettlementPx + Math.Max(0.12 * futurePreClosePx - put_async_out_value, 0.07
                * futurePreClosePx), code.ExecutePrice) * Discovery.GetTradeCoefficient(code);
        }
        // The result is already complete, so it is wrapped without awaiting anything.
        return Task.FromResult<MarginInfo>(new MarginInfo()
        {
            MarginLong = long_value,
            MarginShort = short_value,
        });
    }
    /// <summary>
    /// 深交所的期权保证金
    /// </summary>
    /// <param name="code"></param>
    /// <returns></returns>
    public static async Task<MarginInfo> GetOptionMarginAsync(TradeCaller tradeCaller, Code_F code, double price, double optionPreSettlementPx, double futurePreSettlementPx, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
    {
        // Same as GetOptionMargin, except the caller passes the prices instead of the method
        // reading quotes.
        if (!Discovery.VarietyInfos.TryGetValue(code.GetVarietyCode(), out VarietyInfo? variety))
        {
            // Unknown variety gives the default value.
            return default;
        }

        // Buyer margin is the premium at the order price.
        double royaltyBuy = price * Discovery.GetTradeCoefficient(code);
        // Seller's base is the option's previous settlement times the multiplier.
        double royaltySell = optionPreSettlementPx * Discovery.GetTradeCoefficient(code);
        //计算虚值
        double out_value = GetOutValue(code, variety, futurePreSettlementPx);
        // Recursive GetMargin for one lot of the underlying at its pre-settlement; only MarginLong
        // is taken.
        var margin_info = await GetMargin(tradeCaller, code.TargetContract!.InstrumentId, code.TargetContract.Exchange, futurePreSettlementPx, 1, hedgeFlag).ConfigureAwait(false);
        // The underlying's long margin for one lot.
        var future_trade_margin = margin_info.MarginLong;
        // Out-of-the-money value lowers seller margin by half its amount, never below half the
        // futures margin. Example: margin 5000, out 3000 gives 3500; out 8000 gives 2500.
        double otherMoneyShort = royaltySell + Math.Max(future_trade_margin - out_value / 2, future_trade_margin / 2);
        // Returns buyer and seller margin for one lot.
        return new()
        {
            MarginLong = royaltyBuy,
            MarginShort = otherMoneyShort,
        };
    }
    /// <summary>
    /// 中金所的期权保证金
    /// </summary>
    /// <param name="code"></param>
    /// <returns></returns>
    public static async Task<MarginInfo> GetCFFEXOptionMarginAsync(TradeCaller tradeCaller, string symbol, Exchange_F exchange, double price, double optionPreSettlementPx, double futurePreClosePx, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
    {
        // Early returns hand back this empty instance.
        MarginInfo marginEntity = new();
        // Parses the symbol and exchange into a Code_F.
        var code = new Code_F(symbol, exchange);
        // A symbol that does not parse gives an empty result.
        if (code.IsBad)
        {
            // The symbol did not parse.
            return marginEntity;
        }
        // Registry key without the contract month.
        string code_no_month = code.GetVarietyCode();
        // The variety must be registered.
        if (!Discovery.VarietyInfos.TryGetValue(code_no_month, out VarietyInfo? variety))
        {
            // The variety is not registered.
            return marginEntity;
        }
        // Module and Green counters do not query the counter; they use the local formula with the
        // prices passed in.
        if (tradeCaller.CounterType == CounterType.Module || tradeCaller.CounterType == CounterType.Green)
        {
            // Local formula with the supplied prices.
            return await CalSimCFFEXOptionMarginAsync(tradeCaller, code, variety, price, optionPreSettlementPx, futurePreClosePx).ConfigureAwait(false);
        }
        // Other counters are asked for CFFEX option margin parameters at the order price.
        var trade_cost = await tradeCaller.GetCFFEXOptionMargin(new()
        {
            Symbol = symbol,
            InputPrice = price,
            Exchange = code.Exchange,
            HedgeFlag = hedgeFlag,
        }).ConfigureAwait(false);
        // An error, a null list or an empty list gives the default value.
        if (trade_cost.IsError || trade_cost.Data is null || trade_cost.Data.Count == 0)
        {
            // The counter query gave nothing usable.
            return default;
        }
        // Buyer margin is the premium: the multiplier times the order price.
        double future_long_value = Discovery.GetTradeCoefficient(code) * price;
        // Only the first parameter row is used.
        var one_trade_cost = trade_cost.Data.First();
        // Seller margin is premium plus fixed margin, raised to the minimum margin if lower.
        // Example: premium 5000 and fixed 20000 give 25000; a minimum of 30000 gives 30000.
        double future_margin = Math.Max(future_long_value + one_trade_cost.FixedMargin, one_trade_cost.MiniMargin);
        // Returns buyer and seller margin for one lot.
        return new()
        {
            MarginLong = future_long_value,
            MarginShort = future_margin,
        };

    }
    /// <summary>
    /// 中金所期权计算保证金，用于模拟，绿色通道
    /// </summary>
    /// <param name="tradeCaller"></param>
    /// <param name="code"></param>
    /// <param name="variety"></param>
    /// <param name="orderPrice"></param>
    /// <param name="optionPreSettlementPx">期权昨结算</param>
    /// <param name="futurePreClosePx">期货昨收盘</param>
    /// <returns></returns>
    private static async Task<MarginInfo> CalSimCFFEXOptionMarginAsync(TradeCaller tradeCaller, Code_F code, VarietyInfo variety, double orderPrice, double optionPreSettlementPx, double futurePreClosePx)
    {
        // If the ratio lookup fails, only MarginLong is filled in.
        MarginInfo marginEntity = new();
        // A NaN option settlement becomes 0, so the seller premium term drops out.
        double pre_settlement_px = double.IsNaN(optionPreSettlementPx) ? 0 : optionPreSettlementPx;
        // Buyer margin is the order price times the multiplier.
        var future_long_value = orderPrice * Discovery.GetTradeCoefficient(code);
        // Seller's premium term comes from the option's previous settlement.
        var royalty_sell = pre_settlement_px * Discovery.GetTradeCoefficient(code);
        // Buyer margin is set before the ratio lookup.
        marginEntity.MarginLong = future_long_value;
        // A NaN underlying pre-close also becomes 0, which zeroes both terms of the Max below.
        double preClosePx = double.IsNaN(futurePreClosePx) ? 0 : futurePreClosePx;//没有取到预收盘价格
        //计算虚值
        var out_value = GetOutValue(code, variety, preClosePx);
        //首先获取保证金比例
        var ret = await GetContractMargin(tradeCaller, code).ConfigureAwait(false);
        // No ratio row from the counter.
        if (ret is null)
        {
            // Returns with only MarginLong set.
            return marginEntity;
        }
        // The option's own LongMarginRatioByMoney is used as the rate for both call and put.
        double marginRateExchange = ret.LongMarginRatioByMoney;
        // The two branches differ only in the floor: the call uses the underlying pre-close and
        // the put uses the strike.
        if (code.OptionSide == OptionSide.Call)
        {
            //计算方式：
            //卖方保证金 = 前结算价 * 合约乘数 + [期货合约保证金*(期货合约前收盘价+（期货交易参考价格超过期权交易参考价格的部分）) - （期权合约的实值）]与
            //                    [期货合约保证金*（期权行权价-（期权交易参考价格超过期权交易参考价格的部分）+0.5%的期货合约前收盘价）]孰高 
            marginEntity.MarginShort = royalty_sell + Math.Max(preClosePx * Discovery.GetTradeCoefficient(code) * marginRateExchange - out_value,
                    0.5 * preClosePx * Discovery.GetTradeCoefficient(code) * marginRateExchange);
        }
        else
        {
            // Put seller margin: premium plus the larger of pre-close·mult·rate minus out value
            // and half of strike·mult·rate. Example: 4000·100·0.1 = 40000; out 10000 gives 30000
            // against a floor of 0.5·strike·100·0.1.
            marginEntity.MarginShort = royalty_sell + Math.Max(preClosePx * Discovery.GetTradeCoefficient(code) * marginRateExchange - out_value,
                    0.5 * code.ExecutePrice * Discovery.GetTradeCoefficient(code) * marginRateExchange);
        }

        // Returns buyer and seller margin for one lot.
        return marginEntity;
    }
    /// <summary>
    /// 中金所期权计算保证金，用于模拟，绿色通道
    /// </summary>
    /// <param name="tradeCaller"></param>
    /// <param name="code"></param>
    /// <param name="variety"></param>
    /// <param name="orderPrice"></param>
    /// <returns></returns>
    private static async Task<MarginInfo> CalSimCFFEXOptionMargin(TradeCaller tradeCaller, Code_F code, VarietyInfo variety, double orderPrice)
    {
        // Stays NaN if no option quote is found; the callee then treats it as 0.
        double pre_settlement_px = double.NaN;
        // Stays NaN if there is no underlying contract or quote.
        double pre_closed_px = double.NaN;
        // Looks up or requests the option's own quote.
        var quoteInfo = await GetQuoteOrRequestAsync(code.InstrumentId, code.Exchange).ConfigureAwait(false);
        // No quote leaves the NaN default.
        if (quoteInfo is not null)
        {
            // Option quote found.
            pre_settlement_px = quoteInfo.PreSettlementPx;
        }
        // An option without a TargetContract skips the quote request entirely.
        var target_quoteInfo = code.TargetContract == null ? null : await GetQuoteOrRequestAsync(code.TargetContract.InstrumentId, code.TargetContract.Exchange).ConfigureAwait(false);
        // No underlying quote leaves the NaN default.
        if (target_quoteInfo is not null)
        {
            // Underlying quote found.
            pre_closed_px = target_quoteInfo.PreClosePx;
        }
        // Hands the gathered prices to the shared formula.
        return await CalSimCFFEXOptionMarginAsync(tradeCaller, code, variety, orderPrice, pre_settlement_px, pre_closed_px);
    }
    /// <summary>
    /// 上交所的期权保证金
    /// </summary>
    /// <param name="code"></param>
    /// <param name="price">委托价格</param>
    /// <returns></returns>
    public static async Task<MarginInfo> GetStockOptionMargin(TradeCaller tradeCaller, Code_F code, double price)
    {
        // Early returns hand back this empty instance.
        MarginInfo result = new();
        // The variety must be registered.
        if (!Discovery.VarietyInfos.TryGetValue(code.GetVarietyCode(), out VarietyInfo? variety))
        {
            // The variety is not registered.
            return result;
        }
        // Both the option quote and the underlying quote are required; if either is missing, the
        // empty result is returned.
        var quoteInfo = await GetQuoteOrRequestAsync(code.InstrumentId, code.Exchange).ConfigureAwait(false);
        // No option quote.
        if (quoteInfo is null)
        {
            // No option quote, so nothing can be computed.
            return result;
        }
        // A null TargetContract also lands in the null check below, so later code can read the
        // underlying quote safely.
        var target_quoteInfo = code.TargetContract == null ? null : await GetQuoteOrRequestAsync(code.TargetContract.InstrumentId, code.TargetContract.Exchange).ConfigureAwait(false);
        // No underlying quote.
        if (target_quoteInfo is null)
        {
            // No underlying quote, so nothing can be computed.
            return result;
        }
        // A NaN pre-settlement is set to 0 on the returned quote object before use.
        if (double.IsNaN(quoteInfo.PreSettlementPx))
        {
            // The NaN is replaced on the quote object itself.
            quoteInfo.PreSettlementPx = 0;
        }
        // Buyer margin: order price times the multiplier.
        double long_value = price * Discovery.GetTradeCoefficient(code);

        // Seller margin is set by one of the two branches below.
        double short_value;
        // Call and put use mirrored out-of-the-money amounts.
        if (code.OptionSide == OptionSide.Call)
        {
            // Example: pre-close 3.0, strike 3.2 gives 0.2.
            double put_out_value = Math.Max(code.ExecutePrice - target_quoteInfo.PreClosePx, 0);
            // Continuing: max(0.36−0.2, 0.21) = 0.21, plus pre-settlement 0.05 is 0.26, times
            // multiplier 10000 is 2600.
            short_value = (quoteInfo.PreSettlementPx + Math.Max(0.12 * target_quoteInfo.PreClosePx - put_out_value, 0.07 * target_quoteInfo.PreClosePx)) * Discovery.GetTradeCoefficient(code);
        }
        else
        {
            // Put: pre-close minus strike, floored at zero.
            double put_async_out_value = Math.Max(target_quoteInfo.PreClosePx - code.ExecutePrice, 0);
            // Put seller margin is capped at the strike, so a low-strike put cannot require more
            // than strike times the multiplier.
            short_value = Math.Min(quoteInfo.PreSettlementPx + Math.Max(0.12 * target_quoteInfo.PreClosePx - put_async_out_value, 0.07
                * target_quoteInfo.PreClosePx), code.ExecutePrice) * Discovery.GetTradeCoefficient(code);
        }
        // Returns buyer and seller margin for one lot.
        return new()
        {
            MarginLong = long_value,
            MarginShort = short_value,
        };
    }
    /// <summary>
    /// 获取上交所和深交所的保证金
    /// </summary>
    /// <param name="code"></param>
    /// <returns></returns>
    public static async Task<MarginInfo> GetOptionMargin(TradeCaller tradeCaller, Code_F code, double price, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
    {
        // Early returns hand back this empty instance.
        MarginInfo result = new();
        //计算保证金
        if (!Discovery.VarietyInfos.TryGetValue(code.GetVarietyCode(), out VarietyInfo? variety))
        {
            // The variety is not registered.
            return result;
        }
        // Looks up or requests the option quote.
        var quoteInfo = await GetQuoteOrRequestAsync(code.InstrumentId, code.Exchange).ConfigureAwait(false);
        // No option quote.
        if (quoteInfo is null)
        {
            // No option quote, so nothing can be computed.
            return result;
        }
        // A null TargetContract gives a null quote and an early return, which makes the
        // null-forgiving use below hold.
        var target_quoteInfo = code.TargetContract == null ? null : await GetQuoteOrRequestAsync(code.TargetContract.InstrumentId, code.TargetContract.Exchange).ConfigureAwait(false);
        // No underlying quote.
        if (target_quoteInfo is null)
        {
            // No underlying quote, so nothing can be computed.
            return result;
        }
        // A NaN pre-settlement is written back as 0 so the seller premium stays finite.
        if (double.IsNaN(quoteInfo.PreSettlementPx))
        {
            // The NaN is replaced on the quote object itself.
            quoteInfo.PreSettlementPx = 0;
        }

        // Buyer margin is the premium at the order price.
        double royaltyBuy = price * Discovery.GetTradeCoefficient(code);
        // Seller's base is the option's previous settlement times the multiplier.
        double royaltySell = quoteInfo.PreSettlementPx * Discovery.GetTradeCoefficient(code);
        //计算虚值
        double out_value = GetOutValue(code, variety, target_quoteInfo.PreSettlementPx);
        // Recursive GetMargin for one lot of the underlying at its pre-settlement; only MarginLong
        // is taken.
        var margin_info = await GetMargin(tradeCaller, code.TargetContract!.InstrumentId, code.TargetContract.Exchange, target_quoteInfo.PreSettlementPx, 1, hedgeFlag).ConfigureAwait(false);
        // The underlying's long margin for one lot.
        var future_trade_margin = margin_info.MarginLong;
        // Seller margin is the premium plus the futures margin, minus half the out value, floored
        // at half the futures margin.
        double otherMoneyShort = royaltySell + Math.Max(future_trade_margin - out_value / 2, future_trade_margin / 2);
        // Returns buyer and seller margin for one lot.
        return new()
        {
            MarginLong = royaltyBuy,
            MarginShort = otherMoneyShort,
        };
    }
    /// <summary>
    /// 中金所的保证金
    /// </summary>
    /// <param name="symbol"></param>
    /// <param name="exchange"></param>
    /// <param name="price">委托价格</param>
    /// <returns></returns>
    public static async Task<MarginInfo> GetCFFEXOptionMargin(TradeCaller tradeCaller, string symbol, Exchange_F exchange, double price, HedgeFlag hedgeFlag = HedgeFlag.Speculation)
    {
        // Early returns hand back this empty instance.
        MarginInfo marginEntity = new();
        // Parses the symbol and exchange into a Code_F.
        var code = new Code_F(symbol, exchange);
        // A symbol that does not parse gives an empty result.
        if (code.IsBad)
        {
            // The symbol did not parse.
            return marginEntity;
        }
        // Registry key without the contract month.
        string code_no_month = code.GetVarietyCode();
        // The variety must be registered.
        if (!Discovery.VarietyInfos.TryGetValue(code_no_month, out VarietyInfo? variety))
        {
            // The variety is not registered.
            return marginEntity;
        }
        // Module and Green counters compute locally from quotes instead of querying the counter.
        if (tradeCaller.CounterType == CounterType.Module || tradeCaller.CounterType == CounterType.Green)
        {
            // Local calculation from quotes.
            return await CalSimCFFEXOptionMargin(tradeCaller, code, variety, price).ConfigureAwait(false);
        }
        // Asks the counter for margin parameters at the order price and hedge flag.
        var trade_cost = await tradeCaller.GetCFFEXOptionMargin(new()
        {
            Symbol = symbol,
            InputPrice = price,
            Exchange = code.Exchange,
            HedgeFlag = hedgeFlag,
        }).ConfigureAwait(false);
        // An error, a null list or an empty list gives the default value.
        if (trade_cost.IsError || trade_cost.Data is null || trade_cost.Data.Count == 0)
        {
            // The counter query gave nothing usable.
            return default;
        }
        // Buyer margin: multiplier times order price.
        double future_long_value = Discovery.GetTradeCoefficient(code) * price;
        // Only the first parameter row is used.
        var one_trade_cost = trade_cost.Data.First();
        // Seller margin: premium plus fixed margin, but at least the minimum margin.
        double future_margin = Math.Max(future_long_value + one_trade_cost.FixedMargin, one_trade_cost.MiniMargin);
        // Returns buyer and seller margin for one lot.
        return new()
        {
            MarginLong = future_long_value,
            MarginShort = future_margin,
        };
    }
    /// <summary>
    /// 计算虚值
    /// </summary>
    /// <param name="code"></param>
    /// <param name="variety"></param>
    /// <param name="price"></param>
    /// <returns></returns>
    private static double GetOutValue(Code_F code, VarietyInfo variety, double preSettlePx)
    {
        // Moneyness is judged against the price passed in, which callers supply as either
        // pre-settlement or pre-close.
        switch (GetOptionMoneyType(code, preSettlePx))
        {
            // At the money.
            case OptionMoneyType.Flat:
                // At-the-money adds nothing.
                return 0;
            // Out of the money.
            case OptionMoneyType.Out:
                // Distance from strike to price times the multiplier. Example: strike 3200, price
                // 3000, multiplier 10 gives 2000.
                return Math.Abs(code.ExecutePrice - preSettlePx) * Discovery.GetTradeCoefficient(code);
            // In the money.
            case OptionMoneyType.In:
            // Other values fall through with in-the-money.
            default:
                // In-the-money and unmatched values add nothing.
                return 0;
        }
    }
    #endregion Margin
    #region Commision
    /// <summary>
    /// 查询合约的手续费
    /// </summary>
    /// <param name="symbol"></param>
    /// <param name="exchange"></param>
    /// <param name="price"></param>
    /// <param name="volume"></param>
    /// <param name="hedgeFlag"></param>
    /// <returns></returns>
    public static async Task<double> GetCommision(this TradeCaller tradeCaller, OrderInfo obj)
    {
        // Looks up commission rates by symbol and exchange only.
        var result = await tradeCaller.GetContractCommision(new()
        {
            Symbol = obj.Symbol,
            Exchange = obj.Exchange,
        }).ConfigureAwait(false);

        // Uses the first rate row; no data gives zero commission.
        if (result.Data is not null && result.Data.Count > 0)
        {
            // Passes null for isCloseToday, so only the order's Offset picks the close rate.
            return CalCommision(obj.Symbol, obj.Exchange, result.Data.First(), obj.Price, obj.Quantity, obj.Offset, null);
        }
        // No rate data.
        return 0;
    }
    /// <summary>
    /// Trade variant: the caller can force close-today rates through isCloseToday.
    /// </summary>
    public static async Task<double> GetCommision(this TradeCaller tradeCaller, TransactionInfo obj, bool? isCloseToday)
    {
        // Looks up commission rates by symbol and exchange only.
        var result = await tradeCaller.GetContractCommision(new()
        {
            Symbol = obj.Symbol,
            Exchange = obj.Exchange,
        }).ConfigureAwait(false);
        // Uses the first rate row if any.
        if (result.Data is not null && result.Data.Count > 0)
        {
            // Uses the trade's Volume and the caller's isCloseToday.
            return CalCommision(obj.Symbol, obj.Exchange, result.Data.First(), obj.Price, obj.Volume, obj.Offset, isCloseToday);
        }
        // No rate data.
        return 0;
    }
    /// <summary>
    /// 查询合约的手续费的计算
    /// </summary>
    /// <param name="symbol">合约代码</param>
    /// <param name="exchange">交易所代码</param>
    /// <param name="commision">手续费</param>
    /// <param name="vol">成交量</param>
    /// <param name="offset">成交详情</param>
    /// <returns></returns>
    public static double CalCommision(string symbol, Exchange_F exchange, ContractCommision? commision, double price, int vol, Offset offset, bool? isCloseToday)
    {
        // Missing rates or a non-positive volume cost nothing.
        if (commision is null || vol <= 0)
        {
            // No rates or no volume.
            return 0;
        }

        // Parses the symbol so the multiplier and variety can be looked up.
        var code = new Code_F(symbol, exchange);
        //获得的品种
        string code_no_month = code.GetVarietyCode();

        //验证参数的正确性
        if (!Discovery.VarietyInfos.TryGetValue(code_no_month, out VarietyInfo? variety))
        {
            // The variety is not registered.
            return 0;
        }
        // Open uses opening rates; every other offset is decided by the checks below.
        switch (offset)
        {
            // Opening trades.
            case Offset.Open:
                // Per lot: fixed fee plus money rate times notional. Example: 3 + 4000·10·0.0001 =
                // 7 per lot, times 2 lots gives 14.
                return vol * (commision.OpenRatioByVolume + price * Discovery.GetTradeCoefficient(code) * commision.OpenRatioByMoney);
            // Every offset other than Open.
            default:
                // isCloseToday set to true selects close-today rates even when the offset is plain
                // Close.
                if (isCloseToday == true || offset == Offset.CloseToday)
                {
                    // Close-today rates.
                    return vol * (commision.CloseTodayRatioByVolume + price * Discovery.GetTradeCoefficient(code) * commision.CloseTodayRatioByMoney);
                }
                else if (offset == Offset.Close)
                {
                    // Ordinary close rates.
                    return vol * (commision.CloseRatioByVolume + price * Discovery.GetTradeCoefficient(code) * commision.CloseRatioByMoney);
                }
                else
                {
                    // Offsets other than Open, Close and CloseToday give zero.
                    return 0;
                }
        }
    }
    #endregion Commision
    /// <summary>
    /// 期权的值状态 
    /// 平值 <=> OptionMoneyType.Flat
    /// 虚值 <=> OptionMoneyType.Out
    /// 实值 <=> OptionMoneyType.In
    /// </summary>
    /// <param name="code"></param>
    /// <param name="preSettlePx">标的昨结算价</param>
    /// <returns></returns>
    public static OptionMoneyType GetOptionMoneyType(Code_F code, double price)
    {
        // Non-option products are reported as Out, so GetOutValue would give them a nonzero
        // distance.
        if (code.ProductClass != ProductClass.Option && code.ProductClass != ProductClass.StockOption)
        {
            // Not an option product.
            return OptionMoneyType.Out;
        }
        // Exact equality with the strike only; there is no tolerance.
        if (code.ExecutePrice == price)
        {
            // At the money.
            return OptionMoneyType.Flat;
        }
        // Call and put read the same comparison in opposite directions.
        switch (code.OptionSide)
        {
            // Calls.
            case OptionSide.Call:
                // A call is in the money when the price is above the strike.
                if (price > code.ExecutePrice)
                {
                    // Call in the money.
                    return OptionMoneyType.In;
                }
                else
                {
                    // Call out of the money.
                    return OptionMoneyType.Out;
                }
            // Puts.
            case OptionSide.Put:
                // A put is in the money when the price is below the strike.
                if (price < code.ExecutePrice)
                {
                    // Put in the money.
                    return OptionMoneyType.In;
                }
                else
                {
                    // Put out of the money.
                    return OptionMoneyType.Out;
                }
            // Any other option side.
            default:
                // Any other side is treated as out of the money.
                return OptionMoneyType.Out;
        }
    }
}
#endregion Comission
