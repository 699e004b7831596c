/*
 * Keeps the books of one simulated counter account and turns them into string-keyed rows named
 * like the counter's reply fields. Insert is the only path that changes lots, mark prices, close
 * profit and commission, and Transfer is the only one that moves Deposit, Withdraw and the bank
 * balance. Balance, Available, margin and floating profit are not stored but recomputed from those
 * figures and the open lots on every read, so asset, position and settlement output follow the
 * latest trade. Order, trade and transfer serial ids all come from one process-wide counter.
 */
using System.Globalization;
using System.Text;

namespace GalvaRia.TradeAdapter.Simulation;

/// <summary>
/// One account of the simulated counter: its funds, orders, trades, open position lots and bank
/// transfers. Every member is called under lock on the account.
/// Matching: the simulated market takes every valid limit order at once, in full, at its limit
/// price, which becomes the contract's mark price for the floating profit. An open needs the
/// margin (price × multiplier × volume × margin ratio) plus commission to be available; a close
/// takes lots of the opposite side, oldest first: on SHFE and INE "close" and "close yesterday"
/// take only lots of earlier trading days and "close today" only today's, elsewhere "close" takes
/// any lot.
/// </summary>
internal sealed class SimCounterAccount
{
    /// <summary>
    /// Opening balance of every account, also reported as pre_balance and as the settlement's
    /// opening figure; the bank side starts with the same amount.
    /// </summary>
    public const double InitialBalance = 1_000_000d;
    /// <summary>
    /// The only bank id the account is signed with; Transfer refuses any other id with error 1.
    /// </summary>
    public const string BankId = "1";
    /// <summary>
    /// Ids and names for the bank_name field of the transfer serial; id "1" is the one that matches
    /// BankId.
    /// </summary>
    public static readonly (string Id, string Name)[] Banks = { ("1", "工商银行"), ("2", "农业银行"), ("3", "中国银行"), ("4", "建设银行"), ("5", "交通银行") };
    /// <summary>
    /// Static, so order, trade and serial ids are unique across all simulated accounts, not per
    /// account.
    /// </summary>
    private static long _sequence;

    /// <summary>
    /// Orders and trades are only appended, never removed, so queries return the account's full
    /// history.
    /// </summary>
    private readonly List<Dictionary<string, string>> _orders = new();
    private readonly List<Dictionary<string, string>> _trades = new();
    /// <summary>
    /// Open positions as separate lots in opening order, which ClosableLots relies on for
    /// oldest-first closing; a lot whose volume reaches 0 is removed at once.
    /// </summary>
    private readonly List<Lot> _lots = new();
    private readonly List<Dictionary<string, string>> _transfers = new();
    /// <summary>
    /// Last fill price per instrument id, used as the mark price for floating profit.
    /// </summary>
    private readonly Dictionary<string, double> _marks = new();

    public SimCounterAccount(string investorId, string password)
    {
        InvestorId = investorId;
        Password = password;
    }

    public string InvestorId { get; }
    public string Password { get; }
    /// <summary>
    /// Interface type of the last login; 5 (the CTP kind) gets position prices as totals
    /// (price × multiplier × volume), as SimTradeAdapter2 expects for six-character accounts.
    /// </summary>
    public int InterfaceType { get; set; }
    public double Deposit { get; private set; }
    public double Withdraw { get; private set; }
    public double CloseProfit { get; private set; }
    public double Commission { get; private set; }
    public double BankBalance { get; private set; } = InitialBalance;
    public DateTime? SettlementConfirmTime { get; set; }
    public string NewCommissionRate { get; set; } = string.Empty;
    public string NewMarginRate { get; set; } = string.Empty;

    public IReadOnlyList<Dictionary<string, string>> Orders => _orders;
    public IReadOnlyList<Dictionary<string, string>> Trades => _trades;
    public IReadOnlyList<Dictionary<string, string>> Transfers => _transfers;
    /// <summary>
    /// Example: investor "123456" gives "6222000000123456"; an id longer than 12 characters keeps
    /// only its last 12.
    /// </summary>
    public string BankAccount => "6222" + (InvestorId.Length > 12 ? InvestorId[^12..] : InvestorId.PadLeft(12, '0'));

    /// <summary>
    /// The sign flips for short lots: a short lot of 2 opened at 3500 with mark 3520 and multiplier
    /// 10 gives (3520 − 3500) × 10 × 2 × −1 = −400.
    /// </summary>
    public double PositionProfit => _lots.Sum(l => (Mark(l.Instrument) - l.OpenPrice) * l.Instrument.VolumeMultiple * l.Volume * (l.IsLong ? 1 : -1));
    /// <summary>
    /// Margin is taken on the open price, not the mark, so it does not move with the market.
    /// </summary>
    public double CurrMargin => _lots.Sum(l => l.OpenPrice * l.Instrument.VolumeMultiple * l.Volume * l.Instrument.MarginRatio);
    public double Balance => InitialBalance + Deposit - Withdraw + CloseProfit + PositionProfit - Commission;
    /// <summary>
    /// Example: Available 900,000 with floating profit 5,000 gives a withdraw quota of 895,000;
    /// with a floating loss of 5,000 the quota stays 900,000, since the loss is already inside
    /// Available.
    /// </summary>
    public double Available => Balance - CurrMargin;
    /// <summary>
    /// Floating profit cannot be withdrawn; a floating loss lowers the quota through Available.
    /// </summary>
    public double WithdrawQuota => Math.Max(0, Available - Math.Max(0, PositionProfit));

    /// <summary>
    /// Checks and fills one order. Returns the error text of a rejected order (nothing is booked
    /// then), or null with the order and its trade booked.
    /// </summary>
    public string? Insert(SimInstrument ins, bool isBuy, string offset, double price, int volume, DateTime now, out Dictionary<string, string> order, out Dictionary<string, string> trade)
    {
        // Both outs start empty so a rejected order hands back empty maps rather than null.
        order = new Dictionary<string, string>();
        trade = new Dictionary<string, string>();
        if (volume <= 0)
        {
            return "报单数量不合法";
        }
        // The price must be a whole number of ticks, with a 1e-6 tolerance for floating-point
        // division: with tick 0.2, 3800.2 passes (19001 ticks) and 3800.1 fails.
        if (price <= 0 || Math.Abs(price / ins.PriceTick - Math.Round(price / ins.PriceTick)) > 1e-6)
        {
            return "报单价格不合法或不是最小变动价位的整数倍";
        }
        // Lots are dated by trading day, so a fill after 20:00 counts as the next day's position
        // for the close-today rules.
        var tradingDay = SimCounterMarket.TradingDay(now);
        // Example: rb at 3500, multiplier 10, volume 2 gives amount 70,000, fee 7 at 0.0001 and
        // margin 7,000 at 0.10, so the open needs 7,007 available.
        var amount = price * ins.VolumeMultiple * volume;
        var fee = amount * ins.CommissionRatioByMoney;
        double closeProfit = 0;
        // "0" is an open; every other offset flag is handled as a close.
        if (offset == "0")
        {
            if (amount * ins.MarginRatio + fee > Available)
            {
                return "可用资金不足";
            }
        }
        else
        {
            // A buy closes short lots and a sell closes long ones.
            var lots = ClosableLots(ins, !isBuy, offset, tradingDay);
            // All checks come before any lot changes, so a rejected close leaves the lots
            // untouched.
            if (lots.Sum(l => l.Volume) < volume)
            {
                return "平仓手数超过可平持仓";
            }
            var left = volume;
            // Takes lots oldest first, and the last lot touched may stay partly open. Example:
            // buying back 2 of a short lot opened at 3500, at price 3480 with multiplier 10, books
            // (3480 − 3500) × 10 × 2 × −1 = 400.
            foreach (var lot in lots)
            {
                var take = Math.Min(left, lot.Volume);
                closeProfit += (price - lot.OpenPrice) * ins.VolumeMultiple * take * (lot.IsLong ? 1 : -1);
                lot.Volume -= take;
                left -= take;
                if (left == 0)
                {
                    break;
                }
            }
            // Drops emptied lots so the volume-weighted averages in PositionRows never divide by
            // zero.
            _lots.RemoveAll(l => l.Volume == 0);
        }
        // Both ids come from the shared sequence; an opened lot keeps the trade id, which position
        // detail rows report.
        var orderNo = NextId();
        var tradeId = NextId();
        if (offset == "0")
        {
            _lots.Add(new Lot(ins, isBuy, price, volume, tradeId, tradingDay));
        }
        // The fill price becomes the mark for every lot of this contract in the account, so one
        // trade revalues the whole position.
        _marks[ins.InstrumentId] = price;
        CloseProfit += closeProfit;
        Commission += fee;
        // The order is reported fully traded at once, with traded volume equal to the original
        // volume.
        order = new Dictionary<string, string>
        {
            ["exchange_id"] = ins.ExchangeId,
            ["instrument_id"] = ins.InstrumentId,
            ["comb_offset_flag"] = offset,
            ["direction"] = isBuy ? "ActionType_BUY" : "ActionType_SELL",
            ["order_status"] = "OrderStatusType_ALL_TRADED",
            ["order_submit_status"] = "3",
            ["status_msg"] = SimCounterMarket.Encode("全部成交"),
            ["limit_price"] = SimCounterMarket.Num(price),
            ["volume_total_original"] = volume.ToString(),
            ["volume_traded"] = volume.ToString(),
            ["insert_time"] = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["order_sys_id"] = orderNo,
            ["order_no"] = orderNo,
            ["message"] = string.Empty,
        };
        // trade_date and trade_time are the calendar moment of the fill, while lots carry the
        // trading day.
        trade = new Dictionary<string, string>
        {
            ["exchange_id"] = ins.ExchangeId,
            ["instrument_id"] = ins.InstrumentId,
            ["offset_flag"] = offset,
            ["direction"] = order["direction"],
            ["price"] = SimCounterMarket.Num(price),
            ["volume"] = volume.ToString(),
            ["trade_date"] = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["trade_time"] = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            ["close_profit"] = SimCounterMarket.Num(closeProfit),
            ["commission"] = SimCounterMarket.Num(fee),
            ["order_sys_id"] = orderNo,
            ["trade_id"] = tradeId,
        };
        // Booked only after every check passes, so the order and trade lists stay paired one to
        // one.
        _orders.Add(order);
        _trades.Add(trade);
        return null;
    }

    /// <summary>
    /// Frozen margin, frozen commission and exec royalty are always 0 since no order rests
    /// unfilled; pre_balance is always the initial balance.
    /// </summary>
    public Dictionary<string, string> AssetRow()
    {
        return new Dictionary<string, string>
        {
            ["available"] = SimCounterMarket.Num(Available),
            ["withdraw_quota"] = SimCounterMarket.Num(WithdrawQuota),
            ["close_profit"] = SimCounterMarket.Num(CloseProfit),
            ["exec_royalty"] = "0",
            ["commission"] = SimCounterMarket.Num(Commission),
            ["frozen_commission"] = "0",
            ["balance"] = SimCounterMarket.Num(Balance),
            ["position_profit"] = SimCounterMarket.Num(PositionProfit),
            ["curr_margin"] = SimCounterMarket.Num(CurrMargin),
            ["frozen_margin"] = "0",
            ["deposit"] = SimCounterMarket.Num(Deposit),
            ["withdraw"] = SimCounterMarket.Num(Withdraw),
            ["pre_balance"] = SimCounterMarket.Num(InitialBalance),
        };
    }

    /// <summary>
    /// One row per contract and side. close_profit_by_date is the change of value since the
    /// position price ((mark − average) × multiplier × volume, whatever the side), the form
    /// SimTradeAdapter2 adds to the held value; close_profit_by_trade is the side's floating profit.
    /// </summary>
    public List<Dictionary<string, string>> PositionRows(DateTime now)
    {
        // Used for today_position, which counts the lots opened on this trading day.
        var tradingDay = SimCounterMarket.TradingDay(now);
        var rows = new List<Dictionary<string, string>>();
        // Rows split by contract and side, so a contract held both long and short gives two rows.
        foreach (var group in _lots.GroupBy(l => (l.Instrument, l.IsLong)))
        {
            var ins = group.Key.Instrument;
            var volume = group.Sum(l => l.Volume);
            // Volume-weighted open price; volume is never 0 here because emptied lots are removed.
            // Example: one lot at 3500 and one at 3520 average 3510.
            var average = group.Sum(l => l.OpenPrice * l.Volume) / volume;
            var valueChange = (Mark(ins) - average) * ins.VolumeMultiple * volume;
            // Example for interface type 5: average 3510, multiplier 10, volume 2 puts 70,200 in
            // open_cost and position_cost; other types get 3510.
            var price = InterfaceType == 5 ? average * ins.VolumeMultiple * volume : average;
            rows.Add(new Dictionary<string, string>
            {
                ["exchange_id"] = ins.ExchangeId,
                ["instrument_id"] = ins.InstrumentId,
                ["posi_direction"] = group.Key.IsLong ? "PosiDirectionType_Long" : "PosiDirectionType_Short",
                ["position"] = volume.ToString(),
                ["long_frozen"] = "0",
                ["short_frozen"] = "0",
                ["today_position"] = group.Where(l => l.TradingDay == tradingDay).Sum(l => l.Volume).ToString(),
                ["use_margin"] = SimCounterMarket.Num(group.Sum(l => l.OpenPrice * ins.VolumeMultiple * l.Volume * ins.MarginRatio)),
                ["close_profit_by_date"] = SimCounterMarket.Num(valueChange),
                ["close_profit_by_trade"] = SimCounterMarket.Num(group.Key.IsLong ? valueChange : -valueChange),
                ["open_cost"] = SimCounterMarket.Num(price),
                ["position_cost"] = SimCounterMarket.Num(price),
            });
        }
        return rows;
    }

    /// <summary>
    /// Compares against each lot's trading day, so passing the current trading day lists only
    /// today's opens; margin and price follow the same rules as PositionRows.
    /// </summary>
    public List<Dictionary<string, string>> PositionDetailRows(DateTime fromDay)
    {
        return _lots.Where(l => l.TradingDay >= fromDay).Select(l => new Dictionary<string, string>
        {
            ["exchange_id"] = l.Instrument.ExchangeId,
            ["instrument_id"] = l.Instrument.InstrumentId,
            ["open_date"] = l.TradingDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["trade_id"] = l.TradeId,
            ["direction"] = l.IsLong ? "PosiDirectionType_Long" : "PosiDirectionType_Short",
            ["volume"] = l.Volume.ToString(),
            ["margin"] = SimCounterMarket.Num(l.OpenPrice * l.Instrument.VolumeMultiple * l.Volume * l.Instrument.MarginRatio),
            ["open_price"] = SimCounterMarket.Num(InterfaceType == 5 ? l.OpenPrice * l.Instrument.VolumeMultiple * l.Volume : l.OpenPrice),
        }).ToList();
    }

    /// <summary>
    /// Moves money between the bank and the futures account. Returns 0 or an error number with its
    /// text; every request, done or refused, is written to the transfer serial.
    /// </summary>
    public (int ErrorId, string ErrorMsg) Transfer(bool toFuture, string bankId, string fundPassword, string bankPassword, double amount, DateTime now)
    {
        // Checks run in this order and the first failing one sets the error; a deposit is limited
        // by the bank balance, a withdrawal by WithdrawQuota.
        var (errorId, errorMsg) =
            bankId != BankId ? (1, "未签约该银行") :
            fundPassword != Password ? (2, "资金密码错误") :
            string.IsNullOrEmpty(bankPassword) ? (3, "银行密码错误") :
            amount <= 0 ? (4, "转账金额不合法") :
            toFuture && amount > BankBalance ? (5, "银行余额不足") :
            !toFuture && amount > WithdrawQuota ? (6, "可取资金不足") : (0, string.Empty);
        if (errorId == 0)
        {
            // Money moves between BankBalance and the Deposit or Withdraw total, and Balance
            // follows through Deposit − Withdraw.
            BankBalance += toFuture ? -amount : amount;
            if (toFuture)
            {
                Deposit += amount;
            }
            else
            {
                Withdraw += amount;
            }
        }
        // Refused requests are recorded too, with their error id, and still use up a serial
        // number.
        _transfers.Add(new Dictionary<string, string>
        {
            ["transfer_direction"] = toFuture ? "TransDirection_BankToFuture" : "TransDirection_FutureToBank",
            ["trading_day"] = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["trade_time"] = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            ["bank_id"] = bankId,
            ["bank_name"] = SimCounterMarket.Encode(Banks.FirstOrDefault(b => b.Id == bankId).Name ?? string.Empty),
            ["bank_account"] = BankAccount,
            ["trade_amount"] = SimCounterMarket.Num(amount),
            ["plate_serial"] = NextId(),
            ["error_id"] = errorId.ToString(),
            ["error_msg"] = errorMsg,
        });
        return (errorId, errorMsg);
    }

    /// <summary>
    /// Figures are recomputed at call time, and each position row adds one line with contract, side
    /// and volume.
    /// </summary>
    public string SettlementText(DateTime now)
    {
        var text = new StringBuilder();
        text.AppendLine("模拟交易结算单");
        text.AppendLine($"交易日: {SimCounterMarket.TradingDay(now).ToString("yyyyMMdd", CultureInfo.InvariantCulture)}    资金账号: {InvestorId}");
        text.AppendLine($"期初结存: {SimCounterMarket.Num(InitialBalance)}  入金: {SimCounterMarket.Num(Deposit)}  出金: {SimCounterMarket.Num(Withdraw)}");
        text.AppendLine($"平仓盈亏: {SimCounterMarket.Num(CloseProfit)}  持仓盈亏: {SimCounterMarket.Num(PositionProfit)}  手续费: {SimCounterMarket.Num(Commission)}");
        text.AppendLine($"客户权益: {SimCounterMarket.Num(Balance)}  保证金占用: {SimCounterMarket.Num(CurrMargin)}  可用资金: {SimCounterMarket.Num(Available)}");
        foreach (var row in PositionRows(now))
        {
            text.AppendLine($"{row["instrument_id"]} {row["posi_direction"]} {row["position"]}");
        }
        return text.ToString();
    }

    /// <summary>
    /// Example: offset "1" on SHFE rb with lots from yesterday and today takes only yesterday's,
    /// while the same order on DCE takes both; "3" limits to today's lots on every exchange.
    /// </summary>
    private List<Lot> ClosableLots(SimInstrument ins, bool isLong, string offset, DateTime tradingDay)
    {
        var lots = _lots.Where(l => l.Instrument == ins && l.IsLong == isLong);
        var closeTodayApart = ins.ExchangeId is "SHFE" or "INE";
        if (offset == "3")
        {
            lots = lots.Where(l => l.TradingDay == tradingDay);
        }
        else if (offset == "4" || closeTodayApart)
        {
            lots = lots.Where(l => l.TradingDay < tradingDay);
        }
        return lots.ToList();
    }

    /// <summary>
    /// Returns 0 for a contract never traded in this account; a contract with lots always has a
    /// mark, since opening sets one.
    /// </summary>
    private double Mark(SimInstrument ins)
    {
        return _marks.TryGetValue(ins.InstrumentId, out var mark) ? mark : 0;
    }

    /// <summary>
    /// Example: the first id is "00000001"; past eight digits the id simply grows longer.
    /// </summary>
    private static string NextId()
    {
        return Interlocked.Increment(ref _sequence).ToString("D8", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Volume is the only mutable part; it shrinks as closes take from the lot.
    /// </summary>
    private sealed class Lot
    {
        public Lot(SimInstrument instrument, bool isLong, double openPrice, int volume, string tradeId, DateTime tradingDay)
        {
            Instrument = instrument;
            IsLong = isLong;
            OpenPrice = openPrice;
            Volume = volume;
            TradeId = tradeId;
            TradingDay = tradingDay;
        }

        public SimInstrument Instrument { get; }
        public bool IsLong { get; }
        public double OpenPrice { get; }
        public int Volume { get; set; }
        public string TradeId { get; }
        public DateTime TradingDay { get; }
    }
}
