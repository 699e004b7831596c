/*
 * Logs a broker account in to its trading counter and prepares the resulting trade caller for use.
 * BeginLogin resolves the company, counter and API address, builds the adapter configuration,
 * starts the caller, and marks the account as logging in. That mark, kept in a static map shared
 * by all instances, blocks a second login until the outcome is known. ReqLogin starts contract
 * loading without awaiting it, and Adapter_HasInited finishes the login. Adapter_HasInited
 * registers the caller, raises the events and starts condition-order setup in the background.
 * BeginLoginWithRetry wraps BeginLogin with one retry on a faster API.
 */
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.TradeAdapter;
using GalvaRia.Util;
using System.Collections.Concurrent;

namespace GalvaRia.TradeCenter;

public class LoginTrader : ILoginTrader
{
    /// <summary>
    /// Resolved from the service locator when the instance is constructed; its UserId and
    /// isInnerUser flag feed telemetry and adapter settings.
    /// </summary>
    private IAuthenticationService _authCenter = ServiceLocator.GetService<IAuthenticationService>();

    /// <summary>
    /// Holds the caller built by the most recent BeginLogin on this instance. Adapter_HasInited and
    /// the condition-order setup both read this field rather than the account they are given.
    /// </summary>
    public TradeCaller _adapter;

    /// <summary>
    /// Raised by Adapter_HasInited with error -1 when contract loading fails, or with 0 when it
    /// succeeds; raised before LoginSucceed.
    /// </summary>
    public event Action<ResultInfo<ITradeCaller>> Inited;

    /// <summary>
    /// Raised when an already registered caller is reused, or after a successful contract
    /// initialisation has registered the new caller.
    /// </summary>
    public event Action<ITradeCaller> LoginSucceed;

    /// <summary>
    /// Used as a set of accounts with a login in progress; the string value is never read. Being
    /// static, it spans every LoginTrader instance.
    /// </summary>
    private static ConcurrentDictionary<BrokerAccount, string> _loggingBrokerAccounts = new ConcurrentDictionary<BrokerAccount, string>();

    /// <summary>
    /// Shared by all instances; BeginLogin uses it to add counter-type-specific login materials to
    /// each adapter configuration.
    /// </summary>
    private static readonly ITradeLoginMaterialProvider TradeLoginMaterialProvider = new Kc9TradeLoginMaterialProvider();

    /// <summary>
    /// Set by BeginLogin and later read by ReqLogin, InitVarietyAndContract and Adapter_HasInited
    /// for telemetry and capability checks, so those methods depend on BeginLogin having run first.
    /// </summary>
    private ICompany _company;

    private Counter _counter;

    public bool IsAccoutLogging(BrokerAccount account)
    {
        if (_loggingBrokerAccounts.ContainsKey(account))
        {
            return true;
        }
        return false;
    }

    private void RemoveBrokerAccount(BrokerAccount account)
    {
        if (_loggingBrokerAccounts.ContainsKey(account))
        {
            _loggingBrokerAccounts.TryRemove(account, out _);
        }
    }

    /// <summary>
    /// The empty string is a placeholder value; only the key matters.
    /// </summary>
    private void AddLoggingAccount(BrokerAccount account)
    {
        if (!_loggingBrokerAccounts.ContainsKey(account))
        {
            _loggingBrokerAccounts.TryAdd(account, "");
        }
    }


    /// <summary>
    /// Performs one login, and only when it fails with error number -100 and isReTry is set,
    /// measures the counter's APIs and logs in once more. Any other error, or success, is returned
    /// unchanged.
    /// </summary>
    public async Task<ResultInfo<ITradeCaller>> BeginLoginWithRetry(BrokerAccount account, bool checkAccess = true, bool isReTry = false)
    {
        var result = await BeginLogin(account, checkAccess);

        if (result.ErrorNo == -100 && isReTry)
        {
            LogHelper.Trade.LogError($"{account} trade login timeout and begin retry");

            var company = CompanyCollection.GetCompany(account);
            var counter = CompanyCollection.GetCounter(account);

            // The speed test runs on a worker thread, and its best API is chosen for the second
            // attempt.
            ApiTestSpeed apiTest = new ApiTestSpeed(counter);
            var bestApiInfo = await Task.Run(() =>
            {
                return apiTest.StartAsync();
            });

            LogHelper.Trade.LogError($"{account} retry api:{bestApiInfo.TradeIP} id:{bestApiInfo.ApiID}");

            // Writing the chosen ApiID onto the account makes BeginLogin select that address on
            // the retry.
            account.ApiID = bestApiInfo.ApiID;

            //retry login
            result = await BeginLogin(account, checkAccess);

            if (result.IsError)
            {
                LogHelper.Trade.LogError($"{account} retry failed:{result.ErrorMsg}");
            }

            // Telemetry for the retry is recorded whether the second attempt succeeded or failed.
            APMTradeLogin.TradeLoginRetry(_authCenter.UserId, result.ErrorNo.ToString(), result.ErrorMsg, company.CompanyID, company.CompanyName, counter.CounterType.GetEnumDescription(), counter.CounterName, bestApiInfo.TradeIP);
        }
        return result;
    }

    private async Task<ResultInfo<ITradeCaller>> BeginLogin(BrokerAccount account, bool checkAccess)
    {
        // Company and counter are looked up by the account's IDs; the null-conditional lookup of
        // the counter lets a missing company be reported first below.
        var company = CompanyCollection.Companies.Find(x => x.CompanyID == account.CompanyID);

        Counter? counter = company?.CounterList.Find(x => x.CounterID == account.CounterID);

        if (company == null)
        {
            return new ResultInfo<ITradeCaller>(-1, "获取期商信息失败");
        }

        if (counter == null)
        {
            return new ResultInfo<ITradeCaller>(-1, "获取柜台信息失败");
        }

        if (counter.ApiInfos == null || counter.ApiInfos.Count == 0)
        {
            return new ResultInfo<ITradeCaller>(-1, "获取柜台地址信息失败");
        }

        //if is xjyx
        if (TradeHelper.Instance.IsXJYXone(company.CompanyID, counter.CounterID))
        {
            // The account object itself is changed: for example AccountID "12345" becomes
            // "000000012345", and that padded ID is used for the duplicate checks and the adapter
            // configuration below.
            account.AccountID = account.AccountID.PadLeft(12, '0');
        }


        //Estimate whether the adapter has been added.If so, then it returns the added adapter.
        var addedTradeCaller = TradeCallerManager.Instance.Get(account) as TradeCaller;
        // A caller already registered for this account is returned as success and LoginSucceed is
        // raised, without building a new one.
        if (addedTradeCaller != null)
        {
            LoginSucceed?.Invoke(addedTradeCaller);
            return new ResultInfo<ITradeCaller>(0, "OK", addedTradeCaller);
        }

        // Rejects a second login while one for the same account is still pending; the mark is
        // cleared only on failure or by Adapter_HasInited.
        if (_loggingBrokerAccounts.ContainsKey(account))
        {
            return new ResultInfo<ITradeCaller>(-1, "该账户正在登录,请勿重复登录");
        }

        _company = company;
        _counter = counter;

        //api
        var apiInfo = counter.ApiInfos.Find(x => x.ApiID == account.ApiID);

        //apiinfo 不会为空
        apiInfo = apiInfo == null ? counter.ApiInfos.FirstOrDefault() : apiInfo;

        var adapterCfg = new TradeAdapterCfg()
        {
            CompanyID = company.CompanyID,
            Address = apiInfo!.TradeIP,
            QryAddress = apiInfo.QueryIp,
            BrokerAccount = account.AccountID?.Trim(),
            Password = account.Password?.Trim(),
            BrokerID = counter.BrokerID,
            BrokerName = counter.CounterName,
            Mac = HardwareHelper.GetOnlineMacAddress(),
            AppID = string.IsNullOrEmpty(company.AppID) ? "YOUR_APP_ID" : company.AppID,
            AuthCode = counter.AuthCode,
            AuthFile = counter.AuthFile,
            EntrustWay = counter.EntrustWay,
            PIN = account.PIN?.Trim()
        };

        // Backups are the other APIs with the same IsFens flag as the chosen one, capped at 50
        // addresses. Example: chosen A (fens), B (fens), C (not fens) gives backups [B.TradeIP].
        var apis = counter.ApiInfos.FindAll(x => x.ApiID != apiInfo.ApiID && x.IsFens == apiInfo.IsFens);
        if (apis is not null
            && apis.Count > 0)
        {
            adapterCfg.BackupAddresses = apis.Select(x => x.TradeIP).Take(50).ToList();
        }

        TradeLoginMaterialProvider.ApplyStableMaterials(adapterCfg, counter.CounterType);

        TradeCaller adapter = new();
        _adapter = adapter;

        adapter.Load(counter.CounterType, account);
        // Subscribed so that the caller's own initialisation signal also reaches
        // Adapter_HasInited; DisposeFailedLoginCaller removes this handler.
        adapter.HasInited += Adapter_HasInited;

        adapter.AdapterCfg = adapterCfg;
        adapter.AdapterCfg.IsInnerUser = _authCenter.isInnerUser;

        adapter.AdapterCfg.TradeAdapterCfgEx = new TradeAdapterCfgEx();
        if (counter.Extension != null)
        {
            adapter.AdapterCfg.TradeAdapterCfgEx.SafeMode = counter.Extension.SafeMode;
            adapter.AdapterCfg.TradeAdapterCfgEx.CommunicatePwd = counter.Extension.Password;
        }
        if (apiInfo.IsFens)
        {
            adapter.AdapterCfg.TradeAdapterCfgEx.IsFens = true;
        }


        //load cert if not empty
        if (!string.IsNullOrWhiteSpace(counter.CertFile) &&
            await QuerySupport.LoadCertFile(counter.CertFile, company.CompanyID, apiInfo.TradeIP) != true)
        {
            DisposeFailedLoginCaller(adapter);
            return new ResultInfo<ITradeCaller>(-1, "加载国密根证书失败");
        }

        //send login       
        AddLoggingAccount(account);
        ResultInfo result;
        try
        {
            result = await ReqLogin(adapter, adapterCfg).ConfigureAwait(false);
        }
        catch
        {
            // Any exception from the request disposes the caller and clears the mark before it
            // propagates, so the account can log in again.
            ReleaseFailedLogin(account, adapter);
            throw;
        }

        // On success the account stays marked; Adapter_HasInited clears it once contract loading
        // finishes.
        if (result.ErrorNo == 0)
        {
            APMTradeLogin.TradeLoginSuccess(_authCenter.UserId, company.CompanyName, counter.CounterType.GetEnumDescription(), counter.CounterName);
        }
        else
        {
            APMTradeLogin.TradeLoginFailed(_authCenter.UserId, "ReqLogin", result.ErrorNo.ToString(), result.ErrorMsg, company.CompanyID, company.CompanyName, counter.CounterType.GetEnumDescription(), counter.CounterName, adapterCfg.Address);
            // For error numbers 2, 3 and 4 the caller is kept alive and returned with the error,
            // and only the logging mark is cleared; other errors dispose it.
            if (!IsPasswordChangeRequired(result.ErrorNo))
            {
                ReleaseFailedLogin(account, adapter);
                return new ResultInfo<ITradeCaller>(result.ErrorNo, result.ErrorMsg);
            }
            RemoveBrokerAccount(account);
        }
        return new ResultInfo<ITradeCaller>(result.ErrorNo, result.ErrorMsg, adapter);
    }

    private static bool IsPasswordChangeRequired(int errorNo)
    {
        return errorNo is 2 or 3 or 4;
    }

    /// <summary>
    /// The finally block clears the logging mark even if stopping or disposing the caller throws.
    /// </summary>
    private void ReleaseFailedLogin(BrokerAccount account, TradeCaller loginCaller)
    {
        try
        {
            DisposeFailedLoginCaller(loginCaller);
        }
        finally
        {
            RemoveBrokerAccount(account);
        }
    }

    /// <summary>
    /// Removes the HasInited handler first so a disposed caller cannot later drive
    /// Adapter_HasInited, then stops and disposes it.
    /// </summary>
    private void DisposeFailedLoginCaller(TradeCaller? loginCaller)
    {
        if (loginCaller == null)
        {
            return;
        }
        loginCaller.HasInited -= Adapter_HasInited;
        loginCaller.Stop();
        loginCaller.Dispose();
        // Clears the field only when it still points to this caller, so a newer caller stored by a
        // later login is left in place.
        if (ReferenceEquals(_adapter, loginCaller))
        {
            _adapter = null!;
        }
    }

    /// <summary>
    /// 登录成功后异步初始化条件单：判能力 → 拉起条件单网关。
    /// 拿不到期商/柜台或条件单不可用时，初始化静默跳过。
    /// </summary>
    private async Task InitConditionSwitchAsync(BrokerAccount account)
    {
        // Started with a discarded task, so this catch is where any failure is reported; it goes
        // to the exception telemetry.
        try
        {
            ICompany? company = CompanyCollection.Companies?.Find(x => x.CompanyID == account.CompanyID);
            Counter? counter = company?.CounterList?.Find(x => x.CounterID == account.CounterID);
            if (company == null || counter == null)
            {
                LogHelper.Trade.LogInfo("条件单能力判定跳过：未取到期商或柜台信息");
                return;
            }

            // With no condition switch service registered, setup ends without logging.
            var conditionService = ServiceLocator.TryGetService<IConditionSwitchService>();
            if (conditionService == null)
            {
                return;
            }

            // A null or error result ends setup with an info log; on success the result data is
            // the list of gateway addresses.
            var result = await conditionService.SupportCondition(company.CompanyID, counter, account).ConfigureAwait(false);
            if (result == null || result.IsError)
            {
                LogHelper.Trade.LogInfo("条件单不可用：" + (result?.ErrorMsg ?? "未知原因"));
                return;
            }
            LogHelper.Trade.LogInfo($"条件单可用，网关地址 {result.Data?.Count ?? 0} 个");

            await InitConditionRequestAsync(account, counter, result.Data).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, $"{nameof(LoginTrader)}.{nameof(InitConditionSwitchAsync)}");
        }
    }

    /// <summary>
    /// Builds and sends the condition gateway initialisation from the counter, the account and the
    /// current adapter's configuration; a failure is logged and published to the user's trade log.
    /// </summary>
    private async Task InitConditionRequestAsync(BrokerAccount account, Counter counter, List<string>? addresses)
    {
        var conditionRequest = ServiceLocator.TryGetService<IConditionRequestService>();
        if (conditionRequest == null)
        {
            return;
        }

        // KingstarGoldenBroker counters skip gateway initialisation, so for them an empty address
        // list is accepted.
        bool needInit = counter.CounterType != CounterType.KingstarGoldenBroker;
        if (needInit && (addresses == null || addresses.Count == 0))
        {
            LogHelper.Trade.LogError("条件网关地址为空，跳过条件链路初始化");
            return;
        }

        // Reads the configuration from the current adapter field; if that adapter has been
        // cleared, setup stops here.
        TradeAdapterCfg? cfg = _adapter?.AdapterCfg;
        if (cfg == null)
        {
            return;
        }

        string systemInfo = cfg.TradeAdapterCfgEx?.SystemInfo ?? string.Empty;
        // Missing system info is only logged; the request still goes out with an empty
        // CollectInfo.
        if (needInit && systemInfo.Length == 0)
        {
            LogHelper.Trade.LogError($"{account} CollectInfo falied");
        }

        var initArg = new ConditionRequestInitArg
        {
            Session = new ConditionGatewaySessionCfg
            {
                ApiId = BuildConditionApiId(account, counter),
                NeedInit = needInit,
                GatewayAddresses = addresses ?? new List<string>(),
                WriteBusinessLog = cfg.IsInnerUser
            },
            GatewayLogin = new ConditionGatewayLoginArg
            {
                ClientId = _authCenter?.UserId ?? string.Empty
            },
            AccountLogin = new ConditionAccountLoginArg
            {
                QsId = counter.OutCompanyID ?? string.Empty,
                WtId = counter.OutCounterID ?? string.Empty,
                ClientId = _authCenter?.UserId ?? string.Empty,
                InvestorId = account.AccountID ?? string.Empty,
                Password = cfg.Password ?? string.Empty,
                InterfaceType = ToConditionInterfaceType(counter.CounterType),
                CollectInfo = systemInfo,
                ClientInfo = $"mac={cfg.Mac}|clientver=GalvaRia{ApplicationHelper.GetExeVersion()}|osv={ApplicationHelper.GetOperatingSystemVersionLabel()}",
                UserProductInfo = "YOUR_USER_PRODUCT_INFO"
            }
        };

        var result = await conditionRequest.InitAsync(account, initArg).ConfigureAwait(false);
        if (result == null || result.IsError)
        {
            string desc = result?.ErrorMsg ?? "未知原因";
            LogHelper.Trade.LogError("条件单初始化失败：" + desc);
            ServiceLocator.TryGetService<IUserTradeLogService>()?.Publish("条件单初始化失败：" + desc + "，使用条件单需重新登录", account);
        }
    }

    /// <summary>
    /// Example: for a non-Kingstar counter, AccountID "000000012345" and CounterID 7 give
    /// "0000000123457"; Kingstar counters use the account ID alone.
    /// </summary>
    private static string BuildConditionApiId(BrokerAccount account, Counter counter)
    {
        return counter.CounterType == CounterType.KingstarGoldenBroker
            ? account.AccountID!
            : account.AccountID + counter.CounterID;
    }

    private static ConditionInterfaceType ToConditionInterfaceType(CounterType counterType)
    {
        return counterType switch
        {
            CounterType.KcSouth => ConditionInterfaceType.KcSouth,
            CounterType.KcNorth => ConditionInterfaceType.KcNorth,
            CounterType.Gold => ConditionInterfaceType.Gold,
            CounterType.KingstarGoldenBroker => ConditionInterfaceType.KingstarGoldenBroker,
            _ => ConditionInterfaceType.KcSouth
        };
    }

    /// <summary>
    /// Loads the auth file, then initialises the caller; a failed auth file load returns -1 before
    /// Init is called.
    /// </summary>
    private async Task<ResultInfo> ReqLogin(TradeCaller trade, TradeAdapterCfg cfg)
    {
        if (!await QuerySupport.LoadAuthFile(cfg.AuthFile))
        {
            return new ResultInfo(-1, "认证文件加载失败！");
        }

        var result = await trade.Init().ConfigureAwait(false);

        if (result.ErrorNo == 0)
        {
            APMTradeLogin.MarkLoginStep(TradeLoginStep.CounterInited, _company.CompanyID, _company.CompanyName, _counter.CounterType.GetEnumDescription(), _counter.CounterName, cfg.Address);
            // Contract loading is started but not awaited, so ReqLogin returns the Init result
            // while loading continues and later reaches Adapter_HasInited.
            InitVarietyAndContract(trade).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    /// Loads varieties and, in some cases, contracts. Without a caller, arbitrage support comes
    /// from counterTypes; with one, it and stock-option support come from the counter stored by
    /// BeginLogin.
    /// </summary>
    public async Task InitVarietyAndContract(ITradeCaller? trade, List<CounterType>? counterTypes = null)
    {
        var tradeAdapter = trade as TradeCaller;
        // Option support is always requested, and each flag stays true when neither branch below
        // applies.
        bool supportOption = true;
        bool supportArbitrage = true;
        bool supportStockOption = true;
        if (trade == null)
        {
            supportArbitrage = TradeHelper.Instance.SupportArbitrage(counterTypes);
        }
        else if (_counter != null)
        {
            var counterTypesInternal = new List<CounterType>() { _counter.CounterType };
            supportArbitrage = TradeHelper.Instance.SupportArbitrage(counterTypesInternal);
            supportStockOption = TradeHelper.Instance.SupportStockOption(tradeAdapter!, counterTypesInternal);
        }

        // Variety loading starts at once, before the branch decides whether to wait for it.
        var taskinitVariety = VarietyManager.InitVariety();

        // Contracts are loaded here only without a caller, or when the caller takes contracts from
        // Privotec. Otherwise this method neither awaits the variety task nor reports anything.
        if (trade == null || tradeAdapter!.IsGetContractInfosFromPrivotec())
        {
            await taskinitVariety;

            //init contract 
            bool succeed = await QuerySupport.InitTradeContractInfosByQuotesAsync(supportOption, supportArbitrage, supportStockOption).ConfigureAwait(false);

            if (trade != null)
            {
                APMTradeLogin.MarkLoginStep(TradeLoginStep.ContractInited, _company.CompanyID, _company.CompanyName, _counter.CounterType.GetEnumDescription(), _counter.CounterName);
                // Reports the contract load outcome for this caller's account, which finishes or
                // fails the login.
                Adapter_HasInited(trade.BrokerAccount, succeed);
            }
        }
    }

    /// <summary>
    /// Finishes a login: failure disposes the caller, raises Inited with -1 and clears the mark.
    /// Success fills in contracts and commissions, raises the events, and registers the caller so a
    /// later BeginLogin reuses it.
    /// </summary>
    private void Adapter_HasInited(BrokerAccount account, bool initSuccess)
    {
        //合约初始化失败
        if (!initSuccess)
        {
            _adapter?.Dispose();
            // The disposed caller is still passed in the failure result.
            Inited?.Invoke(new ResultInfo<ITradeCaller>(-1, "初始化合约失败!请检查网络后重试", _adapter));
            RemoveBrokerAccount(account);
            return;
        }

        //如果从Hevo获取合约数据则要初始化到adapter中,补齐合约缺失参数

        if (_adapter.IsGetContractInfosFromPrivotec())
        {
            // Contracts taken from quotes are copied while holding the shared QuerySupport lock so
            // they are not read mid-update.
            lock (QuerySupport.LockObjDic)
            {
                _adapter.InitAdapterContractInfos(QuerySupport.ContractInfosFromQuotes);
            }
        }

        _adapter.InitAdapterCommisionDict();

        Inited?.Invoke(new ResultInfo<ITradeCaller>(0, "合约初始化完成", _adapter));
        // The mark is cleared before registration; from then on the manager lookup in BeginLogin
        // answers for this account.
        RemoveBrokerAccount(account);

        TradeCallerManager.Instance.AddTradeCaller(_adapter);
        // Condition-order setup then runs in the background via a discarded task; its errors are
        // handled inside InitConditionSwitchAsync.
        LoginSucceed?.Invoke(_adapter);

        //登录成功后初始化条件单（异步判断能力+拉起条件单网关）
        _ = InitConditionSwitchAsync(account);
    }
}
