/*
 * Serves the SDK's C-style trading entry points from a counter simulated in this process. Each
 * entry point checks its api id or investor key at once and returns 0 or -1. Each answer is then
 * queued to the owning Api's background thread and delivered through the callback slots. Apis
 * holds the instances that CreateApi_C makes. LoginAccount_C links a fresh investor key to an Api
 * and a lasting account. Rows and Act look the key up, read or change the account under its lock,
 * then post the reply. Callbacks must be subscribed before Init_C, which must succeed before any
 * login.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using GalvaRia.TradeAdapter.Helpers;

namespace GalvaRia.TradeAdapter.Simulation;

/// <summary>
/// The simulated trading counter, run in process. Its entry points keep the SDK's shape: an api
/// instance per apiId (CreateApi_C … Init_C, Release_C) that answers through the callbacks given to
/// SubRspMethod, and requests keyed by the investor key that LoginAccount_C hands out. A call
/// returns 0 when it is taken and -1 when its api or investor key is unknown; the answer then comes
/// on the api's own callback thread as (function id of SimTradeFunc, code, message, JSON of string
/// fields, request id, is last), code 9999 meaning "no rows". Accounts live as long as the process;
/// the first login of an investor id opens it with its password and 1,000,000 of funds, and later
/// logins must give the same password. Matching and bookkeeping: see SimCounterAccount.
/// </summary>
public static class SimTradeImport
{
    /// <summary>
    /// Rows sends this code when a read yields no rows; the JSON is then "{}" and the message
    /// carries the no-records text.
    /// </summary>
    private const int NoRows = 9999;
    /// <summary>
    /// Filled once by the static constructor and only read afterwards, so queries share it without
    /// a lock.
    /// </summary>
    private static readonly List<SimInstrument> Instruments;
    /// <summary>
    /// Keyed by apiId: CreateApi_C adds, Release_C removes, and every other api-level call looks an
    /// id up here and returns -1 on a miss.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Api> Apis = new();
    /// <summary>
    /// Keyed by the investor key LoginAccount_C issues. Each successful login adds a new key, so
    /// several keys may point at one account. Release_C removes every key of the api it releases.
    /// </summary>
    private static readonly ConcurrentDictionary<ulong, (Api Api, SimCounterAccount Account)> Sessions = new();
    /// <summary>
    /// Keyed by trimmed investor id and never emptied, so an account with its funds and orders
    /// outlives Release_C, and a later login with the same id reaches the same object.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SimCounterAccount> Accounts = new();
    /// <summary>
    /// Incremented before use, so the first key handed out is 100001; key 0 is never issued and
    /// marks a failed login in the reply.
    /// </summary>
    private static long _nextInvestorKey = 100000;

    /// <summary>
    /// Lists the counter's contracts once per process (the host runs this early on purpose).
    /// </summary>
    static SimTradeImport()
    {
        // Built from the date at type load; a process running past midnight keeps the list made on
        // its first day.
        Instruments = SimCounterMarket.CreateInstruments(DateTime.Today);
    }

    #region api instance

    public static int CreateApi_C(string apiId, string logPath, bool isLazyConnect, int apiType, bool writeBusinessLog)
    {
        // Blank ids are refused, so the lookups that turn a null id into an empty string never
        // find an api.
        if (string.IsNullOrWhiteSpace(apiId))
        {
            return -1;
        }
        // Check and insert share one lock because each Api constructor starts a thread; otherwise
        // two concurrent creates of one id could both build an Api and leave the discarded one's
        // thread running.
        lock (Apis)
        {
            // An existing id keeps its instance, front, licence and callbacks, and the call still
            // returns 0.
            if (!Apis.ContainsKey(apiId))
            {
                Apis[apiId] = new Api(apiId);
            }
        }
        return 0;
    }

    public static int SetSoftwareLicense_C(string apiId, string license)
    {
        return WithApi(apiId, api => api.License = license);
    }

    public static int SetHeartBeatInterval_C(string apiId, int seconds)
    {
        return WithApi(apiId, _ => { });
    }

    public static int SetReconnect_C(string apiId, bool enable)
    {
        return WithApi(apiId, _ => { });
    }

    public static int RegisterFront_C(string apiId, string address)
    {
        return WithApi(apiId, api => api.Front = address);
    }

    /// <summary>
    /// Slots 1 to 3 are the trade session's (connected, disconnected, response), 4 to 6 the same for
    /// a condition session; an api answers on the trade slot when it has one.
    /// </summary>
    public static int SubRspMethod(string apiId, SimTradeAdapter2.FrontConnectedDel callback, int methodType)
    {
        // methodType 4 stores into slot 1 and any other value, such as 1, into slot 0, which Pick
        // tries first. A later call for the same slot replaces the earlier callback.
        return WithApi(apiId, api => api.Connected[methodType == 4 ? 1 : 0] = callback);
    }

    public static int SubRspMethod(string apiId, SimTradeAdapter2.FrontDisConnectedDel callback, int methodType)
    {
        // Same mapping with 5 selecting slot 1.
        return WithApi(apiId, api => api.Disconnected[methodType == 5 ? 1 : 0] = callback);
    }

    public static int SubRspMethod(string apiId, SimTradeAdapter2.RspDel callback, int methodType)
    {
        // Same mapping with 6 selecting slot 1; this slot carries every query answer and pushed
        // event.
        return WithApi(apiId, api => api.Response[methodType == 6 ? 1 : 0] = callback);
    }

    /// <summary>
    /// Connects the api: it needs a front address, and without a software licence the counter
    /// drops the connection with reason 5004 (authentication failed).
    /// </summary>
    public static int Init_C(string apiId)
    {
        // A missing api or a blank front returns -1 and posts nothing.
        if (!Apis.TryGetValue(apiId ?? string.Empty, out var api) || string.IsNullOrWhiteSpace(api.Front))
        {
            return -1;
        }
        // Without a licence IsConnected stays false, so Login_C and LoginAccount_C keep returning
        // -1 even though this call returned 0.
        if (string.IsNullOrWhiteSpace(api.License))
        {
            // Posted rather than invoked, so the disconnect arrives on the api thread; with no
            // disconnect callback subscribed yet, nothing is delivered.
            api.Post(() => api.Pick(api.Disconnected)?.Invoke(5004, "软件授权缺失"));
            return 0;
        }
        // Set before posting, so a login made right after this call returns is accepted even if
        // the connected callback has not run yet.
        api.IsConnected = true;
        api.Post(() => api.Pick(api.Connected)?.Invoke());
        return 0;
    }

    public static int Release_C(string apiId)
    {
        if (string.IsNullOrEmpty(apiId) || !Apis.TryRemove(apiId, out var api))
        {
            return -1;
        }
        // Every investor key opened through this api is removed and returns -1 afterwards; the
        // accounts behind those keys stay in Accounts.
        foreach (var session in Sessions.Where(s => s.Value.Api == api).ToList())
        {
            Sessions.TryRemove(session.Key, out _);
        }
        // Queued answers are still delivered before the thread exits; anything posted after this
        // is dropped.
        api.Stop();
        return 0;
    }

    #endregion

    #region login

    public static int Login_C(string apiId, int requestId, string userId, string password, string version, string pcName, string hostName)
    {
        if (!Apis.TryGetValue(apiId ?? string.Empty, out var api) || !api.IsConnected)
        {
            return -1;
        }
        // Any connected api gets a success answer with an empty JSON object; the account and
        // password checks happen in LoginAccount_C.
        api.Reply(SimTradeFunc.LOGIN, requestId, 0, "{}");
        return 0;
    }

    public static int LoginAccount_C(string apiId, int requestId, string qsId, string wtId, string clientId, string investorId, string password, int interfaceType,
        string collectInfo, string clientInfo, string accountType, bool autoConfirmSettlement, bool syncPosition,
        string reserve1, string reserve2, string reserve3, string reserve4, string userProductInfo)
    {
        if (!Apis.TryGetValue(apiId ?? string.Empty, out var api) || !api.IsConnected)
        {
            return -1;
        }
        var now = DateTime.Now;
        // Defaults for a blank investor id or an empty password: code 3 and key 0. The branches
        // below overwrite them.
        var (code, message, key) = (3, "资金账号或密码为空", 0UL);
        if (!string.IsNullOrWhiteSpace(investorId) && !string.IsNullOrEmpty(password))
        {
            // The first login with an id creates the account with the password given. The id is
            // trimmed but the password is compared as is, so " abc" and "abc" differ.
            var account = Accounts.GetOrAdd(investorId.Trim(), id => new SimCounterAccount(id, password));
            // A wrong password keeps code 3 and key 0; only the message changes.
            if (account.Password != password)
            {
                message = "资金账号或密码错误";
            }
            else
            {
                // Locked because Rows, Act and InsertOrder_C use the account under the same lock
                // from other threads.
                lock (account)
                {
                    account.InterfaceType = interfaceType;
                }
                // For example, the first success anywhere gets 100001 and the next 100002, across
                // all apis and accounts.
                key = (ulong)Interlocked.Increment(ref _nextInvestorKey);
                // Each login adds a new session, even for an account already logged in through
                // another key.
                Sessions[key] = (api, account);
                (code, message) = (0, "登录成功");
            }
        }
        // The login outcome travels inside this JSON. The reply's own code below is 0 even for a
        // failed login, so callers must read login.code.
        var login = new Dictionary<string, string>
        {
            ["code"] = code.ToString(CultureInfo.InvariantCulture),
            ["message"] = SimCounterMarket.Encode(message),
            ["investor_key"] = key.ToString(CultureInfo.InvariantCulture),
            ["trade_token"] = key == 0 ? string.Empty : Guid.NewGuid().ToString("N"),
            ["login_time"] = now.ToString("yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["trading_day"] = SimCounterMarket.TradingDay(now).ToString("yyyyMMdd", CultureInfo.InvariantCulture),
        };
        // Sent as {"login": {...}} with every value a string.
        api.Reply(SimTradeFunc.LOGIN_ACCOUNT, requestId, 0, JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, string>> { ["login"] = login }));
        return 0;
    }

    #endregion

    #region queries

    public static int QueryInstrument_C(int requestId, ulong investorKey, string exchangeId, string instrumentId)
    {
        // The same margin ratio fills both the long and the short field.
        return Rows(investorKey, SimTradeFunc.QUERY_INSTRUMENT, requestId, _ => Instruments.Select(i => new Dictionary<string, string>
        {
            ["exchange_id"] = i.ExchangeId,
            ["instrument_id"] = i.InstrumentId,
            ["instrument_name"] = SimCounterMarket.Encode(i.Name),
            ["long_margin_ratio"] = SimCounterMarket.Num(i.MarginRatio),
            ["short_margin_ratio"] = SimCounterMarket.Num(i.MarginRatio),
            ["volume_multiple"] = i.VolumeMultiple.ToString(CultureInfo.InvariantCulture),
            ["price_tick"] = SimCounterMarket.Num(i.PriceTick),
            ["create_date"] = i.CreateDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            ["open_date"] = i.CreateDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            ["expire_date"] = i.ExpireDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            ["start_deliv_date"] = i.ExpireDate.AddDays(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            ["end_deliv_date"] = i.ExpireDate.AddDays(5).ToString("yyyyMMdd", CultureInfo.InvariantCulture),
        }).ToList());
    }

    public static int QueryAsset_C(int requestId, ulong investorKey)
    {
        // Always one row, so this query never answers 9999.
        return Rows(investorKey, SimTradeFunc.QUERY_ASSERT, requestId, a => new List<Dictionary<string, string>> { a.AssetRow() });
    }

    public static int QueryOrders_C(int requestId, ulong investorKey, string exchangeId, string instrumentId, string startTime, string endTime)
    {
        // An account without orders answers with code 9999.
        return Rows(investorKey, SimTradeFunc.QUERY_ORDER, requestId, a => a.Orders.ToList());
    }

    public static int QueryTrades_C(int requestId, ulong investorKey, string exchangeId, string instrumentId, string startTime, string endTime)
    {
        return Rows(investorKey, SimTradeFunc.QUERY_TRADE, requestId, a => a.Trades.ToList());
    }

    public static int QueryPosition_C(int requestId, ulong investorKey, string exchangeId, string instrumentId, string reserve)
    {
        // Position rows are computed from the current time on each query.
        return Rows(investorKey, SimTradeFunc.QUERY_POSITION, requestId, a => a.PositionRows(DateTime.Now));
    }

    public static int QueryPositionDetail_C(int requestId, ulong investorKey, string startDate, string exchangeId, string instrumentId)
    {
        // A missing or unparsable startDate falls back to DateTime.MinValue, the earliest possible
        // date.
        var from = DateTime.TryParseExact(startDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : DateTime.MinValue;
        return Rows(investorKey, SimTradeFunc.QUERY_POSITION_DETAIL, requestId, a => a.PositionDetailRows(from));
    }

    public static int QueryCommissionRate_C(int requestId, ulong investorKey, string instrumentId, string exchangeId)
    {
        // Rate gives one row for a known instrument and none otherwise, so an unknown instrumentId
        // answers 9999. One money ratio serves open, close and close-today, and every volume ratio
        // is "0".
        return Rows(investorKey, SimTradeFunc.QUERY_COMMISSION_RATE, requestId, _ => Rate(instrumentId, i => new Dictionary<string, string>
        {
            ["exchange_id"] = i.ExchangeId,
            ["instrument_id"] = i.InstrumentId,
            ["open_ratio_by_money"] = SimCounterMarket.Num(i.CommissionRatioByMoney),
            ["open_ratio_by_volume"] = "0",
            ["close_ratio_by_money"] = SimCounterMarket.Num(i.CommissionRatioByMoney),
            ["close_ratio_by_volume"] = "0",
            ["close_today_ratio_by_money"] = SimCounterMarket.Num(i.CommissionRatioByMoney),
            ["close_today_ratio_by_volume"] = "0",
        }));
    }

    public static int QueryMarginRate_C(int requestId, ulong investorKey, string instrumentId, string exchangeId)
    {
        // Same pattern: an unknown instrument answers 9999, and long and short share the margin
        // ratio.
        return Rows(investorKey, SimTradeFunc.QUERY_MARGIN_RATE, requestId, _ => Rate(instrumentId, i => new Dictionary<string, string>
        {
            ["instrument_id"] = i.InstrumentId,
            ["long_margin_ratio_by_money"] = SimCounterMarket.Num(i.MarginRatio),
            ["long_margin_ratio_by_volume"] = "0",
            ["short_margin_ratio_by_money"] = SimCounterMarket.Num(i.MarginRatio),
            ["short_margin_ratio_by_volume"] = "0",
        }));
    }

    public static int QueryCustomizedRate_C(int requestId, ulong investorKey, string userId, string brokerAccount)
    {
        // Always one row: a fixed commission of 1 and margin of 0, next to the rates last stored
        // by SetCustomizedRate_C.
        return Rows(investorKey, SimTradeFunc.QUERY_CUSTOMIZED_RATE, requestId, a => new List<Dictionary<string, string>>
        {
            new() { ["commission_rate"] = "1", ["margin_rate"] = "0", ["new_commission_rate"] = a.NewCommissionRate, ["new_margin_rate"] = a.NewMarginRate },
        });
    }

    /// <summary>
    /// Records the rates asked for; the query shows them as the new rates.
    /// </summary>
    public static int SetCustomizedRate_C(int requestId, ulong investorKey, string userId, double commissionRate, double marginRate, string brokerAccount)
    {
        return Act(investorKey, SimTradeFunc.SET_CUSTOMIZED_RATE, requestId, a =>
        {
            // Stored already formatted by SimCounterMarket.Num, so the query returns them as they
            // are.
            a.NewCommissionRate = SimCounterMarket.Num(commissionRate);
            a.NewMarginRate = SimCounterMarket.Num(marginRate);
            return (0, string.Empty, "{}");
        });
    }

    public static int QueryContractBank_C(int requestId, ulong investorKey)
    {
        // The bank list is not tied to the account; every session sees SimCounterAccount.Banks.
        return Rows(investorKey, SimTradeFunc.QUERY_CONTRACT_BANK, requestId, _ => SimCounterAccount.Banks
            .Select(b => new Dictionary<string, string> { ["bank_id"] = b.Id, ["bank_name"] = SimCounterMarket.Encode(b.Name) }).ToList());
    }

    public static int QueryAccountregister_C(int requestId, ulong investorKey)
    {
        // One row pairing the single bank id with the account's bank account.
        return Rows(investorKey, SimTradeFunc.QUERY_ACCOUNT_REGISTER, requestId, a => new List<Dictionary<string, string>>
        {
            new() { ["bank_id"] = SimCounterAccount.BankId, ["bank_account"] = a.BankAccount },
        });
    }

    public static int QueryTransferSerial_C(int requestId, ulong investorKey, string bankId, int currency, string startDate, string endDate)
    {
        // A null or empty bankId lists all transfers; otherwise only rows whose bank_id matches
        // exactly.
        return Rows(investorKey, SimTradeFunc.QUERY_TRANSFERSERIAL, requestId,
            a => a.Transfers.Where(t => string.IsNullOrEmpty(bankId) || t["bank_id"] == bankId).ToList());
    }

    public static int QueryBankAccountMoney_C(int requestId, ulong investorKey, string bankId, int currency, string fundPassword, string bankPassword)
    {
        // Code 1 when the bank id is not SimCounterAccount.BankId, the fund password differs from
        // the login password, or the bank password is empty. Any non-empty bank password passes.
        return Act(investorKey, SimTradeFunc.QUERY_BANK_ACCOUNT_MONEY, requestId, a =>
            bankId != SimCounterAccount.BankId || fundPassword != a.Password || string.IsNullOrEmpty(bankPassword)
                ? (1, "银行账户或密码错误", "{}")
                : (0, string.Empty, Json(new Dictionary<string, string> { ["bank_fetch_amount"] = SimCounterMarket.Num(a.BankBalance) })));
    }

    public static int FromBankToFuture_C(int requestId, ulong investorKey, string bankId, int currency, string fundPassword, string bankPassword, double amount)
    {
        // true moves money from the bank to futures; FromFutureToBank_C passes false for the other
        // way.
        return Transfer(true, SimTradeFunc.FROM_BANK_TO_FUTURES, requestId, investorKey, bankId, fundPassword, bankPassword, amount);
    }

    public static int FromFutureToBank_C(int requestId, ulong investorKey, string bankId, int currency, string fundPassword, string bankPassword, double amount)
    {
        return Transfer(false, SimTradeFunc.FROM_FUTURES_TO_BANK, requestId, investorKey, bankId, fundPassword, bankPassword, amount);
    }

    public static int QuerySettlementInfo_C(int requestId, ulong investorKey, string brokerId, string investorId, string tradingDay)
    {
        // A single row holding the settlement text built for the current time.
        return Rows(investorKey, SimTradeFunc.QUERY_SETTLEMENTINFO, requestId, a => new List<Dictionary<string, string>>
        {
            new() { ["content"] = SimCounterMarket.Encode(a.SettlementText(DateTime.Now)) },
        });
    }

    /// <summary>
    /// Confirmed means confirmed on the current trading day; the date and time are empty otherwise.
    /// </summary>
    public static int QuerySettlementInfoConfirm_C(int requestId, ulong investorKey, string brokerId, string investorId)
    {
        return Act(investorKey, SimTradeFunc.QUERY_SETTLEMENTINFO_CONFIRM, requestId, a =>
        {
            var time = a.SettlementConfirmTime;
            // Compares trading days rather than calendar dates, so a confirmation made before the
            // trading day rolled over shows empty fields.
            var today = time.HasValue && SimCounterMarket.TradingDay(time.Value) == SimCounterMarket.TradingDay(DateTime.Now);
            return (0, string.Empty, Json(new Dictionary<string, string>
            {
                ["confirm_date"] = today ? time!.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : string.Empty,
                ["confirm_time"] = today ? time!.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture) : string.Empty,
            }));
        });
    }

    public static int ConfirmSettlementInfo_C(int requestId, ulong investorKey, string brokerId, string investorId)
    {
        return Act(investorKey, SimTradeFunc.CONFIRM_SETTLEMENTINFO, requestId, a =>
        {
            // Stores local time; the confirm query later decides by trading day whether it still
            // counts.
            a.SettlementConfirmTime = DateTime.Now;
            return (0, string.Empty, "{}");
        });
    }

    #endregion

    #region orders

    /// <summary>
    /// direction "1" buys and "2" sells; offset is the digit of SimTradeConvert.ToOffset. A refused
    /// order is answered with an error code and leaves nothing behind; a taken one is answered with
    /// its order number, then pushed as a trade and as a filled order.
    /// </summary>
    public static int InsertOrder_C(int requestId, ulong investorKey, string instrumentId, string exchangeId, string priceType, string direction, string offset,
        string hedgeFlag, double price, int volume)
    {
        // An unknown key returns -1 without any callback.
        if (!Sessions.TryGetValue(investorKey, out var session))
        {
            return -1;
        }
        var (api, account) = session;
        // An unknown contract answers code 16, and the account is never touched.
        var instrument = SimCounterMarket.Find(Instruments, instrumentId);
        if (instrument == null)
        {
            api.Reply(SimTradeFunc.ORDER_INSERT, requestId, 16, "{}", "找不到合约");
            return 0;
        }
        string? error;
        Dictionary<string, string> order, trade;
        // Insert runs under the account lock like every other read or change of the account; the
        // replies are posted after the lock is released.
        lock (account)
        {
            // Any direction other than "2", including null, is a buy; a null offset becomes "0".
            error = account.Insert(instrument, direction != "2", offset ?? "0", price, volume, DateTime.Now, out order, out trade);
        }
        if (error != null)
        {
            // A refusal answers code 1 with Insert's message as the text.
            api.Reply(SimTradeFunc.ORDER_INSERT, requestId, 1, "{}", error);
            return 0;
        }
        // These three posts reach the callback in this order. First the insert answer carrying
        // only order_no, then the trade and order pushes, which use request id 0.
        api.Reply(SimTradeFunc.ORDER_INSERT, requestId, 0,
            JsonSerializer.Serialize(new Dictionary<string, Dictionary<string, string>> { ["order"] = new() { ["order_no"] = order["order_no"] } }));
        api.Reply(SimTradeFunc.TRADE_EVENT, 0, 0, Json(trade));
        api.Reply(SimTradeFunc.ORDER_EVENT, 0, 0, Json(order));
        return 0;
    }

    /// <summary>
    /// Orders fill as they come in, so a known order can no longer be cancelled.
    /// </summary>
    public static int CancelOrder_C(int requestId, ulong investorKey, string investorId, string exchangeId, string orderSysId, string instrumentId)
    {
        // Code 26 when the account holds an order with that order_sys_id, 25 otherwise; nothing
        // changes either way.
        return Act(investorKey, SimTradeFunc.ORDER_CANCEL, requestId, a => a.Orders.Any(o => o["order_sys_id"] == orderSysId)
            ? (26, "报单已全部成交，不能撤单", "{}")
            : (25, "撤单找不到相应报单", "{}"));
    }

    public static int QueryExecOrder_C(int requestId, ulong investorKey, string exchangeId, string instrumentId)
    {
        // Always an empty list, so it answers 9999.
        return Rows(investorKey, SimTradeFunc.QUERY_EXECORDER, requestId, _ => new List<Dictionary<string, string>>());
    }

    /// <summary>
    /// The counter lists no options, so there is nothing to exercise.
    /// </summary>
    public static int ExecOrderInsert_C(int requestId, ulong investorKey, string instrumentId, string exchangeId, string offset, int volume, bool autoClose, int actionType)
    {
        // Every known key gets code 16.
        return Act(investorKey, SimTradeFunc.EXECORDERINSERT, requestId, _ => (16, "模拟柜台没有可行权的期权合约", "{}"));
    }

    public static int ExecOrderCancel_C(int requestId, ulong investorKey, string instrumentId, string exchangeId, string orderSysId)
    {
        return Act(investorKey, SimTradeFunc.EXECORDERCANCEL, requestId, _ => (25, "撤单找不到相应行权委托", "{}"));
    }

    #endregion

    #region helpers

    /// <summary>
    /// Null ids become the empty string, which CreateApi_C never stores, so they return -1.
    /// </summary>
    private static int WithApi(string apiId, Action<Api> change)
    {
        if (!Apis.TryGetValue(apiId ?? string.Empty, out var api))
        {
            return -1;
        }
        change(api);
        return 0;
    }

    /// <summary>
    /// Answers a query row by row, the last row marked; no rows give code 9999.
    /// </summary>
    private static int Rows(ulong investorKey, int funcId, int requestId, Func<SimCounterAccount, List<Dictionary<string, string>>> read)
    {
        // An unknown key returns -1, and no callback is posted.
        if (!Sessions.TryGetValue(investorKey, out var session))
        {
            return -1;
        }
        List<Dictionary<string, string>> rows;
        // The read runs under the account lock, serialising it with inserts, transfers and other
        // reads on the same account.
        lock (session.Account)
        {
            rows = read(session.Account);
        }
        // An empty result sends one reply with code 9999 and isLast left true; the loop below then
        // posts nothing.
        if (rows.Count == 0)
        {
            session.Api.Reply(funcId, requestId, NoRows, "{}", "查询无记录");
        }
        // Only the final row carries isLast: with three rows, indices 0 and 1 go out false and
        // index 2 true.
        for (var i = 0; i < rows.Count; i++)
        {
            session.Api.Reply(funcId, requestId, 0, Json(rows[i]), string.Empty, i == rows.Count - 1);
        }
        return 0;
    }

    private static int Act(ulong investorKey, int funcId, int requestId, Func<SimCounterAccount, (int Code, string Message, string Result)> act)
    {
        if (!Sessions.TryGetValue(investorKey, out var session))
        {
            return -1;
        }
        (int Code, string Message, string Result) answer;
        // Same account lock as Rows, so changes made by act never interleave with other work on
        // that account.
        lock (session.Account)
        {
            answer = act(session.Account);
        }
        // Reply takes the result JSON before the message, the reverse of the tuple's order.
        session.Api.Reply(funcId, requestId, answer.Code, answer.Result, answer.Message);
        return 0;
    }

    private static int Transfer(bool toFuture, int funcId, int requestId, ulong investorKey, string bankId, string fundPassword, string bankPassword, double amount)
    {
        return Act(investorKey, funcId, requestId, a =>
        {
            // The outer answer is always code 0. The account's outcome travels as error_id and
            // error_msg inside the JSON, so callers must read those.
            var (errorId, errorMsg) = a.Transfer(toFuture, bankId, fundPassword, bankPassword, amount, DateTime.Now);
            return (0, string.Empty, Json(new Dictionary<string, string>
            {
                ["error_id"] = errorId.ToString(CultureInfo.InvariantCulture),
                ["error_msg"] = SimCounterMarket.Encode(errorMsg),
            }));
        });
    }

    private static List<Dictionary<string, string>> Rate(string instrumentId, Func<SimInstrument, Dictionary<string, string>> row)
    {
        var instrument = SimCounterMarket.Find(Instruments, instrumentId);
        // At most one row; an unknown instrument yields an empty list.
        return instrument == null ? new List<Dictionary<string, string>>() : new List<Dictionary<string, string>> { row(instrument) };
    }

    private static string Json(Dictionary<string, string> fields)
    {
        return JsonSerializer.Serialize(fields);
    }

    /// <summary>
    /// One api instance: its callbacks and the thread that calls them, one answer after another in
    /// the order they were posted, never on the caller's thread.
    /// </summary>
    private sealed class Api
    {
        /// <summary>
        /// Filled by Post from any thread and drained only by Run on this api's own thread.
        /// </summary>
        private readonly BlockingCollection<Action> _queue = new();

        public Api(string id)
        {
            // A background thread, so it does not keep the process alive; it ends once Stop is
            // called and the queue is drained.
            new Thread(Run) { IsBackground = true, Name = "SimCounter " + id }.Start();
        }

        public string? Front { get; set; }
        public string? License { get; set; }
        public bool IsConnected { get; set; }
        public SimTradeAdapter2.FrontConnectedDel?[] Connected { get; } = new SimTradeAdapter2.FrontConnectedDel?[2];
        public SimTradeAdapter2.FrontDisConnectedDel?[] Disconnected { get; } = new SimTradeAdapter2.FrontDisConnectedDel?[2];
        public SimTradeAdapter2.RspDel?[] Response { get; } = new SimTradeAdapter2.RspDel?[2];

        /// <summary>
        /// Slot 0, the trade session, wins, and slot 1 is used only when slot 0 is null. Both null
        /// gives null, and callers then invoke nothing.
        /// </summary>
        public T? Pick<T>(T?[] slots) where T : class => slots[0] ?? slots[1];

        public void Reply(int funcId, int requestId, int code, string result, string message = "", bool isLast = true)
        {
            // Pick runs when the queued action executes, not when it is posted, so a callback
            // subscribed in between still receives the answer.
            Post(() => Pick(Response)?.Invoke(funcId, code, message, result, requestId, isLast));
        }

        public void Post(Action callback)
        {
            // After Stop a callback is dropped silently; the catch covers a Stop landing between
            // this check and Add, which then throws InvalidOperationException.
            if (!_queue.IsAddingCompleted)
            {
                try
                {
                    _queue.Add(callback);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        public void Stop()
        {
            _queue.CompleteAdding();
        }

        private void Run()
        {
            // Blocks until work arrives; after CompleteAdding it delivers what remains and the
            // loop ends.
            foreach (var callback in _queue.GetConsumingEnumerable())
            {
                try
                {
                    callback();
                }
                catch (Exception ex)
                {
                    // Logged and swallowed, so one throwing callback does not end the thread and
                    // stall every later answer.
                    AdapterLogger.Error("SimCounter callback failed: " + ex);
                }
            }
        }
    }

    #endregion
}
