/*
 * Converts string-keyed dictionaries from the simulated trade backend into model objects: assets,
 * positions, orders, trades, contracts, rates, bank transfers, exercise orders and option costs.
 * It also turns model enums back into the backend's codes. The dictionary converters read most
 * keys with the indexer, so a missing key throws KeyNotFoundException; only the few keys read with
 * TryGetValue are optional. Converters that carry a symbol call GetExchange first, because
 * GetSymbol rewrites the code only when the exchange is CZCE. The code shares small static mappers
 * for exchange, direction, offset, status and Base64 text, and it keeps no state between calls.
 */
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Helpers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GalvaRia.TradeAdapter.Simulation;

/// <summary>
/// Stateless helper: every member is static and no field is kept, so calls can come in any order.
/// </summary>
internal class SimTradeConvert
{
    /// <summary>
    /// 客户端代码转实际交易代码
    /// </summary>
    public static string GetSymbol(string code, Exchange_F exchange)
    {
        // Only CZCE codes are rewritten; every other exchange, including NONE from an unknown
        // exchange id, gets the code back unchanged.
        if (exchange == Exchange_F.CZCE)
        {
            // Codes longer than six characters may carry a suffix. For "SR2405C5000" the pattern
            // gives group 1 "SR2405" and group 2 "C5000", and only group 1 is translated.
            if (code.Length > 6)
            {
                Match ma = new Regex(@"^(\D+\d+)(\D*\d+)$").Match(code);
                if (ma.Success)
                {
                    var code2 = ma.Groups[1].Value;
                    var j = ma.Groups[2].Value;
                    // The suffix is appended as it is, so only the leading product-and-month part
                    // goes through GetTradeCode.
                    return GetTradeCode(code2, exchange) + j;
                }
            }
            return GetTradeCode(code, exchange);
        }
        else
            return code;
    }

    /// <summary>
    /// Reached only from GetSymbol for CZCE codes, and gets either the whole code or the part
    /// before an option suffix.
    /// </summary>
    private static string GetTradeCode(string code, Exchange_F exchange)
    {
        // GetCodeModel is an optional delegate; when it is unset or returns null, the string rule
        // below is used instead.
        var codeModel = TradeAdapterRuntime.GetCodeModel?.Invoke(code, exchange);
        if (codeModel != null)
            return codeModel.TradeCode;

        // temp keeps everything except letters (the case-insensitive option also covers A-Z),
        // which in practice leaves the digits.
        var temp = System.Text.RegularExpressions.Regex.Replace(code, @"[a-z]", "", RegexOptions.IgnoreCase);
        // Letters plus three digits starting at index 1: "SR2405" gives "SR" + "405" = "SR405".
        // Fewer than four non-letter characters make Substring throw ArgumentOutOfRangeException.
        return System.Text.RegularExpressions.Regex.Replace(code, "[0-9]", "", RegexOptions.IgnoreCase) + temp.Substring(1, 3);
    }

    /// <summary>
    /// 账户信息转资产信息
    /// </summary>
    public static AssetInfo GetAssetInfo(Dictionary<string, string> dic)
    {
        // Every key is required; Currency is fixed to CNY whatever the input says.
        var assetInfo = new AssetInfo
        {
            Available = dic["available"].ToDouble(),//可用
            Withdraw = dic["withdraw_quota"].ToDouble(),//可提金额
            CloseProfit = dic["close_profit"].ToDouble(),//平仓盈亏
            Premium = dic["exec_royalty"].ToDouble(),//权利金
            Commission = dic["commission"].ToDouble(),//手续费
            FrozenCommission = dic["frozen_commission"].ToDouble(),//冻结手续费
            Currency = Currency.CNY,//币种
            CurrentBalance = dic["balance"].ToDouble(),//当前余额
            DropIncome = dic["position_profit"].ToDouble(),//持YK(浮动盈亏)
            Margin = dic["curr_margin"].ToDouble(),//持仓保证金
            FrozenMargin = dic["frozen_margin"].ToDouble(),//冻结保证金
            InBalance = dic["deposit"].ToDouble(),//入金金额
            OutBalance = dic["withdraw"].ToDouble(),//出金金额
            PreBalance = dic["pre_balance"].ToDouble(),//昨日余额
        };
        return assetInfo;
    }

    /// <summary>
    /// 持仓明细信息转持仓信息（具体到每笔交易的持仓信息）
    /// </summary>
    public static PositionDetail GetPositionDetail(Dictionary<string, string> dic)
    {
        // One record per opening trade, identified by trade_id. The aggregated form is built by
        // GetPosition.
        var positionInfo = new PositionDetail() { };
        //交易所
        positionInfo.Exchange = GetExchange(dic["exchange_id"]);

        //开仓日期
        if (DateTime.TryParse(dic["open_date"], out var odv))
        {
            // OpenDate is set only when open_date parses; otherwise it keeps its default.
            positionInfo.OpenDate = odv;
        }

        //成交编号
        positionInfo.ExecutionID = dic["trade_id"];

        //交易代码转客户端代码
        positionInfo.Symbol = GetSymbol(dic["instrument_id"], positionInfo.Exchange);

        //持仓方向
        positionInfo.PosSide = GetPosSide(dic["direction"]);

        //数量
        positionInfo.Volume = dic["volume"].ToInt();

        //投资者持仓保证金
        positionInfo.Margin = dic["margin"].ToDouble();
        // open_price is read as is, with no adjustment.
        positionInfo.OpenPrice = dic["open_price"].ToDouble();
        return positionInfo;
    }

    /// <summary>
    /// 持仓信息转持仓信息
    /// </summary>
    public static PositionInfo GetPosition(Dictionary<string, string> dic)
    {
        // Aggregated position for one instrument and direction, read from the backend's position
        // record.
        var positionInfo = new PositionInfo() { };
        positionInfo.Exchange = GetExchange(dic["exchange_id"]);
        positionInfo.Symbol = GetSymbol(dic["instrument_id"], positionInfo.Exchange);
        // Direction comes from posi_direction here, while the detail record uses direction. Both
        // go through GetPosSide, which maps any unrecognised value to Long.
        positionInfo.PosSide = GetPosSide(dic["posi_direction"]);
        positionInfo.Position = dic["position"].ToInt();

        // Frozen is crossed over: a long position takes short_frozen and a short position takes
        // long_frozen. GetPosSide only yields Long or Short, so Frozen is always set.
        if (positionInfo.PosSide == PosSide.Long)
        {
            positionInfo.Frozen = dic["short_frozen"].ToInt();
        }
        else if (positionInfo.PosSide == PosSide.Short)
        {
            positionInfo.Frozen = dic["long_frozen"].ToInt();
        }

        positionInfo.TodayPositon = dic["today_position"].ToInt();

        // For SHFE and INE, today's closable volume is today's position less the frozen volume,
        // floored at zero. For example, today 5 and frozen 7 gives 0.
        if (positionInfo.Exchange == Exchange_F.SHFE || positionInfo.Exchange == Exchange_F.INE)
        {
            positionInfo.TodayEnablePosition = Math.Max(0, positionInfo.TodayPositon - positionInfo.Frozen);
        }
        else
        {
            // Elsewhere yesterday's volume (Position - TodayPositon) is counted as frozen first.
            // Position 10, today 4, frozen 8: 8 > 6, so 10 - 8 = 2. With frozen 3 the result is
            // all 4 of today's lots.
            positionInfo.TodayEnablePosition = positionInfo.Frozen > (positionInfo.Position - positionInfo.TodayPositon) ? (positionInfo.Position - positionInfo.Frozen) : positionInfo.TodayPositon;

        }

        // Margin, both profit fields and both average prices are copied as read, with no
        // per-exchange adjustment here.
        positionInfo.Margin = dic["use_margin"].ToDouble();
        positionInfo.DropIncome = dic["close_profit_by_date"].ToDouble();
        positionInfo.OpenAvgPrice = dic["open_cost"].ToDouble();
        positionInfo.HoldAvgPrice = dic["position_cost"].ToDouble();//持仓均价（注意不同交易所的计价方式,品种间有差异）
        positionInfo.DropIncomeFloat = dic["close_profit_by_trade"].ToDouble();//平仓盈亏(盯市)（逐日盯市情况下，这里要取出昨平，否则保证金不一致。和期货系统的平仓盈亏是一致的）

        return positionInfo;
    }

    /// <summary>
    /// 委托
    /// </summary>
    public static OrderInfo GetOrderInfo(Dictionary<string, string> dic)
    {
        // Builds an order from its backend record. The exchange is read first so the symbol can be
        // translated.
        var orderInfo = new OrderInfo();

        //交易所
        orderInfo.Exchange = GetExchange(dic["exchange_id"]);

        //交易代码转客户端代码
        orderInfo.Symbol = GetSymbol(dic["instrument_id"], orderInfo.Exchange);

        //开平
        orderInfo.Offset = GetOffset(dic["comb_offset_flag"]);


        //买卖方向
        orderInfo.OrderSide = GetOrderSide(dic["direction"]);


        // The status depends on both order_status and order_submit_status, because a cancel can be
        // reported as a rejection.
        orderInfo.Status = ConvertOrderStatus(dic["order_status"], dic["order_submit_status"]);

        // status_msg is decoded only for rejected orders; other statuses leave Note untouched.
        if (orderInfo.Status == OrderStatus.Rejected)
        {
            orderInfo.Note = DecodeBase64(dic["status_msg"]);
        }
        orderInfo.Price = dic["limit_price"].ToDouble();
        // Quantity is the volume originally entered and Filled is the volume traded so far.
        // Neither is checked against the other.
        orderInfo.Quantity = dic["volume_total_original"].ToInt();
        orderInfo.Filled = dic["volume_traded"].ToInt();


        //挂单时间
        if (DateTime.TryParse(dic["insert_time"], out var oval))
        {
            orderInfo.OrderTime = oval;
        }
        orderInfo.OrderID = dic["order_sys_id"];
        // The exchange order number serves as both order id and confirmation id.
        orderInfo.ConfirmID = orderInfo.OrderID;

        return orderInfo;
    }

    /// <summary>
    /// 成交
    /// </summary>
    public static TransactionInfo GetTradeInfo(Dictionary<string, string> dic)
    {
        // Builds a fill record. order_sys_id ties it back to the order produced by GetOrderInfo.
        var tradeInfo = new TransactionInfo();
        //交易所
        tradeInfo.Exchange = GetExchange(dic["exchange_id"]);

        //交易代码转客户端代码
        tradeInfo.Symbol = GetSymbol(dic["instrument_id"], tradeInfo.Exchange);

        //开平
        tradeInfo.Offset = GetOffset(dic["offset_flag"]);

        //买卖方向
        tradeInfo.OrderSide = GetOrderSide(dic["direction"]);

        //成交均价
        tradeInfo.Price = dic["price"].ToDouble();

        //成交数量
        tradeInfo.Volume = dic["volume"].ToInt();

        //成交时间
        if (DateTime.TryParseExact(dic["trade_date"] + " " + dic["trade_time"], "yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture, DateTimeStyles.None, out var tval))
        {
            // ExecutionTime is set only when date and time together match "yyyy-MM-dd HH:mm:ss"
            // exactly. A date without dashes, for instance, leaves the default.
            tradeInfo.ExecutionTime = tval;
        }

        //盈亏
        if (dic.TryGetValue("close_profit", out var profit))
        {
            // close_profit is optional; when it is absent, CloseProfit keeps its default.
            tradeInfo.CloseProfit = profit.ToDouble();
        }

        //成交手续费（由本次成交扣除的）
        if (dic.TryGetValue("commission", out var flee))
        {
            // commission is optional in the same way.
            tradeInfo.Fee = flee.ToDouble();
        }

        //系统内委托编号
        tradeInfo.OrderID = dic["order_sys_id"];

        //成交id
        tradeInfo.ExecutionID = dic["trade_id"];

        //成交派发确认码
        tradeInfo.ConfirmID = tradeInfo.ExecutionID;
        // The trade id doubles as the confirmation id, just as the order number does for orders.
        return tradeInfo;
    }

    /// <summary>
    /// 合约信息
    /// </summary>
    public static ContractInfo GetContractInfo(Dictionary<string, string> dic)
    {
        // Builds contract data: the name is Base64 text, and dates become integers after trimming
        // and removing dashes.
        var contractInfo = new ContractInfo();
        //交易所
        contractInfo.Exchange = GetExchange(dic["exchange_id"]);

        // The symbol is translated to the client form by the same CZCE rule used for orders and
        // trades.
        contractInfo.Symbol = GetSymbol(dic["instrument_id"], contractInfo.Exchange);

        //合约名称
        contractInfo.ContractName = DecodeBase64(dic["instrument_name"]);

        // Only margin ratios are taken here; amount-based margin rates come from
        // GetContractMargin.
        contractInfo.LongMarginRatio = dic["long_margin_ratio"].ToDouble();
        contractInfo.ShortMarginRatio = dic["short_margin_ratio"].ToDouble();

        //合约数量乘数
        contractInfo.Lots = dic["volume_multiple"].ToInt();

        //最小变动价位
        contractInfo.PricStep = dic["price_tick"].ToDouble();

        //创建日
        contractInfo.CreateDate = dic["create_date"].Trim().Replace("-", "").ToInt();

        //上市日
        contractInfo.OpenDate = dic["open_date"].Trim().Replace("-", "").ToInt();

        //到期日
        contractInfo.ExpireDate = dic["expire_date"].Trim().Replace("-", "").ToInt();

        //开始交割日
        contractInfo.StartDelivDate = dic["start_deliv_date"].Trim().Replace("-", "").ToInt();

        //结束交割日
        contractInfo.EndDelivDate = dic["end_deliv_date"].Trim().Replace("-", "").ToInt();

        // ProductClass is always Futures, whatever kind of instrument the record describes.
        contractInfo.ProductClass = ProductClass.Futures;
        return contractInfo;
    }

    /// <summary>
    /// 手续费
    /// </summary>
    public static ContractCommision GetContractCommision(Dictionary<string, string> dic)
    {
        // Commission rates by money and by volume for open, close and close-today. Each key is
        // required.
        var Commision = new ContractCommision();
        //交易所
        Commision.Exchange = GetExchange(dic["exchange_id"]);

        Commision.Symbol = GetSymbol(dic["instrument_id"], Commision.Exchange);

        Commision.OpenRatioByMoney = dic["open_ratio_by_money"].ToDouble();
        Commision.OpenRatioByVolume = dic["open_ratio_by_volume"].ToDouble();
        Commision.CloseRatioByMoney = dic["close_ratio_by_money"].ToDouble();
        Commision.CloseRatioByVolume = dic["close_ratio_by_volume"].ToDouble();
        Commision.CloseTodayRatioByMoney = dic["close_today_ratio_by_money"].ToDouble();
        Commision.CloseTodayRatioByVolume = dic["close_today_ratio_by_volume"].ToDouble();

        return Commision;
    }

    /// <summary>
    /// 保证金比率
    /// </summary>
    public static ContractMargin GetContractMargin(Dictionary<string, string> dic)
    {
        // Unlike the other converters, Symbol is the raw instrument_id with no GetSymbol call, and
        // no exchange is set.
        var margin = new ContractMargin
        {
            Symbol = dic["instrument_id"],
            LongMarginRatioByMoney = dic["long_margin_ratio_by_money"].ToDouble(),
            LongMarginRatioByVolume = dic["long_margin_ratio_by_volume"].ToDouble(),
            ShortMarginRatioByMoney = dic["short_margin_ratio_by_money"].ToDouble(),
            ShortMarginRatioByVolume = dic["short_margin_ratio_by_volume"].ToDouble(),
        };
        return margin;
    }

    /// <summary>
    /// 客户手续费一客一档
    /// </summary>
    /// <param name="dic"></param>
    /// <returns></returns>
    public static QueryCustomizedRateRsp GetCustomizedRate(Dictionary<string, string> dic)
    {
        // CommissionRate is parsed as a double and MarginRate as an int, while the two new rates
        // stay as the raw strings.
        var item = new QueryCustomizedRateRsp
        {
            CommissionRate = dic["commission_rate"].ToDouble(),
            MarginRate = dic["margin_rate"].ToInt(),
            NewCommissionRate = dic["new_commission_rate"],
            NewMarginRate = dic["new_margin_rate"],
        };
        return item;
    }

    /// <summary>
    /// 查询银行信息
    /// </summary>
    public static ContractBank GetContractBank(Dictionary<string, string> dic)
    {
        // bank_id is required, while account and name are optional and keep their defaults when
        // absent.
        var item = new ContractBank();
        item.BankID = dic["bank_id"];
        if (dic.TryGetValue("bank_account", out var account))
        {
            item.BankAccount = account;
        }
        if (dic.TryGetValue("bank_name", out var name))
        {
            // The bank name arrives Base64-encoded and is decoded to UTF-8 text.
            item.BankName = DecodeBase64(name);
        }
        return item;
    }

    /// <summary>
    /// 银行出入金信息转换成银期流水信息
    /// </summary>
    /// <param name="dic"></param>
    /// <returns></returns>
    public static TransferSerial GetTransfer(Dictionary<string, string> dic)
    {
        // Builds a bank-futures transfer record; every key read here is required.
        var entrust = new TransferSerial();
        entrust.TransferType = GetTransferType(dic["transfer_direction"]);
        // trading_day and trade_time are joined with a space. If the pair fails to parse,
        // TradeTime keeps its default.
        if (DateTime.TryParse(dic["trading_day"] + " " + dic["trade_time"], out var value))
        {
            entrust.TradeTime = value;
        }
        entrust.BankID = dic["bank_id"];
        entrust.BankName = DecodeBase64(dic["bank_name"]);
        entrust.BankAccount = dic["bank_account"];
        entrust.TradeAmount = dic["trade_amount"].ToDouble();
        entrust.PlateSerialID = dic["plate_serial"];
        // error_id is parsed once and used for both the status and ErrorNo.
        var error = dic["error_id"].ToInt();
        // Any nonzero error_id marks the transfer failed; zero is success.
        entrust.EntrustStatus = error == 0 ? EntrustStatus.Success : EntrustStatus.Failed;
        entrust.ErrorNo = error;
        entrust.ErrorMsg = dic["error_msg"];
        return entrust;
    }

    /// <summary>
    /// Maps the backend's transfer direction names; a balance query is a transfer type too.
    /// </summary>
    public static TransferType GetTransferType(string value)
    {
        // Any other direction string gives TransferType.None.
        return value switch
        {
            "TransDirection_BankToFuture" => TransferType.BankToFuture,
            "TransDirection_FutureToBank" => TransferType.FutureToBank,
            "TransDirection_BankBalance" => TransferType.QueryBalance,
            _ => TransferType.None,
        };
    }

    //银行余额
    public static double GetBankBalance(string value)
    {
        // Parses a "key=value&key=value" string. For "a=1&kqje=250.5" the result is 250.5.
        var dictionary = new Dictionary<string, string>();
        var values = value.Split('&');
        foreach (var item in values)
        {
            // Items without an '=' are skipped, and any text after a second '=' is dropped.
            var itemKV = item.Split('=');
            if (itemKV.Count() >= 2)
            {
                // Dictionary.Add throws ArgumentException if a key appears twice in the input.
                dictionary.Add(itemKV[0], itemKV[1]);
            }
        }
        if (dictionary.TryGetValue("kqje", out var kqje))
        {
            // A missing kqje entry gives 0, the same as a zero balance.
            return kqje.ToDouble();
        }
        return 0;

    }

    /// <summary>
    /// 持仓方向
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    private static PosSide GetPosSide(string value)
    {
        // Accepts both the position-direction and the action spelling of short; every other value,
        // including unknown ones, is Long.
        switch (value)
        {
            case "PosiDirectionType_Short":
            case "ActionType_SELL":
                return PosSide.Short;
            default:
                return PosSide.Long;
        }
    }

    /// <summary>
    /// 买卖方向
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    private static OrderSide GetOrderSide(string value)
    {
        // Only the exact buy action is Buy; any other value, unknown ones included, is treated as
        // Sell.
        switch (value)
        {
            case "ActionType_BUY":
                return OrderSide.Buy;
            default:
                return OrderSide.Sell;
        }
    }

    /// <summary>
    /// 开平
    /// </summary>
    private static Offset GetOffset(string value)
    {
        // Each offset accepts either its enum name or its single-digit code, "0" to "6"; anything
        // else is None.
        switch (value)
        {
            case "OffsetFlagType_Open":
            case "0":
                return Offset.Open;
            case "OffsetFlagType_Close":
            case "1":
                return Offset.Close;
            case "OffsetFlagType_ForceClose":
            case "2":
                return Offset.ForceClose;
            case "OffsetFlagType_CloseToday":
            case "3":
                return Offset.CloseToday;
            case "OffsetFlagType_CloseYesterday":
            case "4":
                return Offset.CloseYesterday;
            case "OffsetFlagType_ForceOff":
            case "5":
                return Offset.ForceOff;
            case "OffsetFlagType_LocalForceClose":
            case "6":
                return Offset.LocalForceClose;
            default:
                return Offset.None;
        }
    }

    /// <summary>
    /// 委托状态
    /// </summary>
    private static OrderStatus ConvertOrderStatus(string value, string submitStatus)
    {
        // Unknown is the result for any status string not listed below.
        OrderStatus orderStatus = OrderStatus.Unknown;
        switch (value)
        {
            //全部成交
            case "OrderStatusType_ALL_TRADED":
                orderStatus = OrderStatus.Filled;
                break;
            //部分成交
            case "OrderStatusType_PART_TRADED":
                orderStatus = OrderStatus.PartialFilled;
                break;
            //未初始化
            case "OrderStatusType_INIT":
                // INIT and PROCESSING are both reported as Submitting, since neither has reached
                // the exchange as a resting order.
                orderStatus = OrderStatus.Submitting;
                break;
            //正在处理中
            case "OrderStatusType_PROCESSING":
                orderStatus = OrderStatus.Submitting;
                break;
            //已经报入交易所未成交
            case "OrderStatusType_READY":
                orderStatus = OrderStatus.Submitted;
                break;
            //委托无效
            case "OrderStatusType_INVALID":
                orderStatus = OrderStatus.Rejected;
                break;
            //部分撤单
            case "OrderStatusType_PART_CANCELLED":
                // A partly cancelled order is reported as Canceled; its filled part stays visible
                // through Filled.
                orderStatus = OrderStatus.Canceled;
                break;
            //全部撤单
            case "OrderStatusType_ALL_CANCELLED":
            //内部撤单
            case "OrderStatusType_INTERNAL_CANCELLED":
                // When the submit status is 4, 5 or 6 a cancelled order is reported as rejected
                // rather than canceled.
                if (submitStatus == "4" || submitStatus == "5" || submitStatus == "6")
                {
                    orderStatus = OrderStatus.Rejected;
                }
                else
                {
                    orderStatus = OrderStatus.Canceled;
                }
                break;
            //条件单尚未被触发
            case "OrderStatusType_NotTouched":
                orderStatus = OrderStatus.Submitting;
                break;
            //条件单已经被触发
            case "OrderStatusType_Touched":
                orderStatus = OrderStatus.Submitting;
                break;
            // An unknown order status still counts as Submitting while the submit status is "0".
            case "OrderStatusType_Unknown":
                //未知
                if (submitStatus == "0")
                {
                    orderStatus = OrderStatus.Submitting;
                }
                else
                {
                    orderStatus = OrderStatus.Unknown;
                }
                break;
            default:
                break;
        }
        return orderStatus;
    }

    /// <summary>
    /// 交易所代码
    /// </summary>
    private static Exchange_F GetExchange(string value)
    {
        // Accepts either the name or a numeric code; GFEX has only its name. Unknown values give
        // NONE, which makes GetSymbol pass the code through.
        switch (value)
        {
            case "INE":
            case "5":
                return Exchange_F.INE;
            case "SHFE":
            case "65":
                return Exchange_F.SHFE;
            case "DCE":
            case "66":
                return Exchange_F.DCE;
            case "CZCE":
            case "67":
                return Exchange_F.CZCE;
            case "CFFEX":
            case "129":
                return Exchange_F.CFFEX;
            case "GFEX":
                return Exchange_F.GFEX;
            default:
                return Exchange_F.NONE;
        }
    }

    /// <summary>
    /// 买卖方向
    /// </summary>
    /// <param name="orderSide"></param>
    /// <returns></returns>
    public static string ToOrderSide(OrderSide orderSide)
    {
        // Sell becomes "2" and every other side becomes "1".
        return orderSide == OrderSide.Sell ? "2" : "1";
    }

    /// <summary>
    /// 开平
    /// </summary>
    /// <param name="offset"></param>
    /// <returns></returns>
    public static int ToOffset(Offset offset)
    {
        // ForceOff, LocalForceClose and None have no case here and fall through to 0, the same
        // code as Open.
        switch (offset)
        {
            case Offset.Open:
                return 0;
            case Offset.Close:
                return 1;
            case Offset.ForceClose:
                return 2;
            case Offset.CloseToday:
                return 3;
            case Offset.CloseYesterday:
                return 4;
            default:
                return 0;
        }
    }

    /// <summary>
    /// 解密base64
    /// </summary>
    public static string DecodeBase64(string encodeText)
    {
        // Decoded by the project's own codec, and the bytes are then read as UTF-8.
        byte[] raw = GarvitiaBase64Codec.Decode(encodeText);
        return Encoding.UTF8.GetString(raw, 0, raw.Length);
    }

    /// <summary>
    /// 行权委托信息
    /// </summary>
    public static ExecOrderInfo GetExecOrderInfo(Dictionary<string, string> dic)
    {
        // Builds an exercise or abandon order; several of its status mappings differ from
        // ConvertOrderStatus.
        ExecOrderInfo rst = new ExecOrderInfo();
        rst.Exchange = GetExchange(dic["exchange_id"]);
        rst.Symbol = GetSymbol(dic["instrument_id"], rst.Exchange);


        // OrderID comes from order_no while ConfirmID comes from order_sys_id, unlike
        // GetOrderInfo, which uses order_sys_id for both.
        rst.OrderID = dic["order_no"];
        if (DateTime.TryParse(dic["insert_time"], out var val))
        {
            rst.OrderTime = val;
        }
        rst.Quantity = dic["volume_total_original"].ToInt();
        // Hedge flag is always Speculation; the record is not consulted.
        rst.HedgeFlag = HedgeFlag.Speculation;
        rst.ConfirmID = dic["order_sys_id"];
        // Only "ActionType_EXECUTE" means exercise; any other direction is read as abandon.
        rst.ActionType = dic["direction"] == "ActionType_EXECUTE" ? ActionType.Execute : ActionType.Abandon;


        // Statuses not listed below, including filled and init, stay Unknown.
        rst.Status = ExecOrderStatus.Unknown;
        var status = dic["order_status"];
        var subStatus = dic["order_submit_status"];
        switch (status)
        {
            // 正在处理中
            case "OrderStatusType_PROCESSING":
                // PROCESSING maps to Submitted here, whereas regular orders map it to Submitting.
                rst.Status = ExecOrderStatus.Submitted;
                break;

            // 已经报入交易所未成交
            case "OrderStatusType_READY":
                rst.Status = ExecOrderStatus.Accepted;
                break;

            // 委托无效
            case "OrderStatusType_INVALID":
                rst.Status = ExecOrderStatus.Rejected;
                break;

            // 部分撤单
            case "OrderStatusType_PART_CANCELLED":
                rst.Status = ExecOrderStatus.Canceled;
                break;

            // 全部撤单
            case "OrderStatusType_ALL_CANCELLED":
            // 内部撤单
            case "OrderStatusType_INTERNAL_CANCELLED":
                // The same submit-status rule as for regular orders: with "4", "5" or "6" a cancel
                // is reported as a rejection.
                if (subStatus is "4" or "5" or "6")
                {
                    rst.Status = ExecOrderStatus.Rejected;
                    break;
                }
                rst.Status = ExecOrderStatus.Canceled;
                break;

            // 条件单已经被触发
            case "OrderStatusType_Touched":
                rst.Status = ExecOrderStatus.Submitted;
                break;

            default:
                break;
        }

        return rst;

    }

    /// <summary>
    /// 期权交易成本
    /// </summary>
    public static OptionTradeCost GetOptionTradeCost(Dictionary<string, string> dic)
    {

        // Option cost for one instrument: royalty plus fixed and minimum margin, each a required
        // key.
        OptionTradeCost item = new OptionTradeCost();
        item.Exchange = GetExchange(dic["exchange_id"]);
        item.Symbol = GetSymbol(dic["instrument_id"], item.Exchange);

        item.Royalty = dic["royalty"].ToDouble();
        item.FixedMargin = dic["fixed_margin"].ToDouble();
        item.MiniMargin = dic["mini_margin"].ToDouble();
        return item;
    }
}
