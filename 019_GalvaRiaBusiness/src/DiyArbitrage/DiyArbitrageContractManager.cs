/*
 * Keeps the user's custom arbitrage contracts in memory and keeps three copies of them in step:
 * the quote server's list, a local JSON file and a versioned UGC record. Add, modify and delete
 * calls go to the quote server first, then reload the server list under an async lock, then apply
 * the trade arguments and persist to the file and UGC. Reading methods first run a one-time
 * initialisation that merges the server list with trade arguments from UGC or the file. A UGC push
 * notice with a newer version triggers the same reload. Static events tell listeners about list
 * changes, argument and code changes, and the timed calculation progress that follows an add or a
 * server-side modify.
 */
using GalvaRia.Business.AccountAnalyze;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Ugc;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Events.Instrument;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Util;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace GalvaRia.Business.DiyArbitrage
{
    public static class DiyArbitrageContractManager
    {
        /// <summary>
        /// Current contracts keyed by security. The map is cleared and refilled on every server
        /// reload, so it holds only what the latest successful load returned.
        /// </summary>
        private static ConcurrentDictionary<Security, ArbitrageContract> _contractDic = new ConcurrentDictionary<Security, ArbitrageContract>();           // 套利合约列表
        /// <summary>
        /// Holds every contract ever loaded and is never cleared or removed from in this class.
        /// Lookups through it still find contracts after they are deleted or their code changes.
        /// </summary>
        private static ConcurrentDictionary<Security, ArbitrageContract> _contractDicAll = new ConcurrentDictionary<Security, ArbitrageContract>();           // 套利合约列表

        public static event Action<List<Security>> DiyArbitrageListChanged;                                // 套利合约列表改变事件
        public static event Action<Security> DiyArbitrageDataReady;                                        // 套利合约数据完成事件
        public static event Action<Security> DiyArbitrageArgModified;                                      // 套利合约参数修改事件
        public static event Action<Security, Security> DiyArbitrageCodeChanged;                           // 套利合约代码改变事件
        public static event Action<Security, double> DiyArbitrageDataCalculating;                          // 套利合约数据计算进度事件, 值域: 0~100
        public static event Func<Security, bool> IsStrategyRunning;

        private static AsyncLock _lockAsync = new AsyncLock();
        private static object _objLock = new object();
        private static bool _isInited = false;
        /// <summary>
        /// Simulated calculation progress per security, from 2 to 100. A security is present only
        /// while its progress task runs.
        /// </summary>
        private static Dictionary<Security, double> _dicCalculating = new Dictionary<Security, double>();
        /// <summary>
        /// Cache of infix display strings per security. Entries are never removed in this class, so
        /// a modified expression keeps its old cached text.
        /// </summary>
        private static Dictionary<Security, string> _dicInFixExp = new Dictionary<Security, string>();

        /// <summary>
        /// Largest number of contracts a non-inner user may add. The check is count &gt;= 10, so
        /// the eleventh add is refused.
        /// </summary>
        private const int CONTRACT_COUNT_LIMIT = 10;
        public const int UP_LIMIT = -100;                             // 超过套利合约数量
        const int REQUEST_TIME_OUT = -101;                            // 请求超时
        const int REQUEST_FAILED = -102;                              // 请求失败
        const int RSP_NO_CODE = -103;                                 // 请求响应码为空
        const int RSP_NO_CONTRACT_CODE = -104;                       // 请求响应的合约代码为空
        public const int NAME_REPEATED = -105;

        /// <summary>
        /// Server codes are passed through unchanged by ParseRsp, so callers can compare an ErrorNo
        /// against this list.
        /// </summary>
        public static List<int> SERVER_ERROR_CODES = new List<int> { -10001, -10002, -10003, -10004 };

        /// <summary>
        /// Runs before first use. It seeds both maps from the local file, so callers see cached
        /// contracts before any server call, and it subscribes to UGC push notices.
        /// </summary>
        static DiyArbitrageContractManager()
        {
            LoadLocalArbitrageContractList();
            GalvaRiaEventBus.Shared.Subscribe<DiyArbitragePushedEvent>(e =>
            {
                OnDiyArbitragePushed(e.Data);
            });
        }

        /// <summary>
        /// Reloads the server list under the async lock and raises DiyArbitrageListChanged only
        /// when the helper reports a difference. It calls UpdateDiyArbitrageList directly rather
        /// than InitArbitrageContractList, so it reloads even after initialisation and does not
        /// take the lock twice.
        /// </summary>
        public static async Task<List<Security>> RequestDiyArbitrageList()
        {
            using (await _lockAsync.LockAsync())
            {
                var oldList = _contractDic.Keys.ToList();
                await UpdateDiyArbitrageList();
                var newList = _contractDic.Keys.ToList();

                // A listener's exception is logged here so that it cannot stop the method from
                // returning the new list.
                if (DiyArbitrageHelper.GetIsListChanged(oldList, newList))
                {
                    try
                    {
                        DiyArbitrageListChanged?.Invoke(newList);
                    }
                    catch (Exception ex)
                    {
                        APMException.AddQuoteExceptionAndLocal(ex, "DiyArbitrageContractManager.DiyArbitrageListChanged", "");
                    }
                }

                return newList;
            }
        }

        /// <summary>
        /// Returns the keys in dictionary enumeration order. Callers that need display order must
        /// sort by SortOrder themselves.
        /// </summary>
        public static async Task<List<Security>> GetDiyArbitrageSecurityList()
        {
            await InitArbitrageContractList();
            return _contractDic.Keys.ToList();
        }

        #region gui call

        /// <summary>
        /// The order matters: check the name, check the limit, create the contract on the server,
        /// reload the list so the new code is in _contractDic, apply trade arguments, start
        /// progress, then save and upload. If the list were not reloaded first,
        /// UpdateArbitrageContract would find no entry and do nothing.
        /// </summary>
        public static async Task<ResultInfo> AddDiyArbitrageAsync(AddArbitrageContractArg arg)
        {
            var checkNameRet = CheckName(arg.Name);
            if (checkNameRet.IsError)
            {
                return checkNameRet;
            }

            // Inner users skip the limit. Example: with 10 contracts an ordinary user gets
            // UP_LIMIT (-100) before any server request is made.
            if (_contractDic.Count >= CONTRACT_COUNT_LIMIT && !Authentication.CurrentUser.IsInnerUser)
            {
                return new ResultInfo(UP_LIMIT, "contract count up limit");
            }

            // The server takes the prefix expression, name and digits. ParseAddRsp reduces the
            // reply to the new contract code or an error.
            var ret = ParseAddRsp(await ServiceLocator.GetService<IQuoteDataCore>().AddDiyArbitrageAsyncV3(
                arg.PrefixExpression,
                arg.Name,
                arg.Digits
            ));

            // An OK reply whose contract_code node exists but renders empty is also treated as an
            // error. Its ErrorNo is 0, as set by ParseAddRsp.
            if (ret.IsError || string.IsNullOrEmpty(ret.Data))
            {
                return new ResultInfo(ret.ErrorNo, ret.ErrorMsg);
            }

            var newSecurity = DiyArbitrageHelper.GetSecurity(ret.Data);

            // The result is not checked. If the reload misses the new code, the rest of the steps
            // still run and report success.
            await RequestDiyArbitrageList();

            // The server does not store the trade arguments, so they are copied onto the reloaded
            // contract object and saved only to the file and UGC.
            UpdateArbitrageContract(newSecurity, arg);
            PollingCalculateStatus(newSecurity);

            await SaveLocalAndUpload();

            return new ResultInfo(0, "ok");
        }

        /// <summary>
        /// The server is called only when the expression, name or digits differ. Changing only
        /// trade arguments updates local state and UGC. The server may answer with a different
        /// contract code, which becomes newSecurity.
        /// </summary>
        public static async Task<ResultInfo> ModifyDiyArbitrageAsync(Security security, AddArbitrageContractArg arg)
        {
            var checkNameRet = CheckName(arg.Name, security.Code.ToString());
            if (checkNameRet.IsError)
            {
                return checkNameRet;
            }

            // The indexer throws KeyNotFoundException if the security is not in the current list.
            var curContract = _contractDic[security];
            var newSecurity = security;
            // The current prefix form is rebuilt from the stored Detail string so it can be
            // compared with the requested PrefixExpression.
            if (new DiyArbitrageParseInfo(curContract.Detail).GetPrefixRequestArg() != arg.PrefixExpression
                || curContract.Name != arg.Name || curContract.Digits != arg.Digits)
            {
                var ret = ParseModifyRsp(await ServiceLocator.GetService<IQuoteDataCore>().ModifyDiyArbitrageAsyncV3(
                    security.Code.ToString(),
                    arg.PrefixExpression,
                    arg.Name, arg.Digits));

                if (ret.IsError)
                {
                    return new ResultInfo(ret.ErrorNo, ret.ErrorMsg);
                }

                // The code from the server reply replaces the old key. The reload that follows
                // puts the contract into _contractDic under that code.
                newSecurity = DiyArbitrageHelper.GetSecurity(ret.Data);

                await RequestDiyArbitrageList();

                PollingCalculateStatus(newSecurity);
            }

            UpdateArbitrageContract(newSecurity, arg);

            await SaveLocalAndUpload();

            DiyArbitrageArgModified?.Invoke(newSecurity);

            // Raised only when the server reassigned the code, so listeners can move subscriptions
            // or views from the old security to the new one.
            if (newSecurity != security)
            {
                DiyArbitrageCodeChanged?.Invoke(security, newSecurity);
            }

            return new ResultInfo(0, "ok");
        }

        /// <summary>
        /// Deletes one at a time on the server. On the first failure it logs and returns: contracts
        /// already deleted stay removed from _contractDic, but no list-changed event fires and
        /// nothing is saved or uploaded.
        /// </summary>
        public static async Task DeleteDiyArbitrageRange(List<Security> selectedSecurities)
        {
            if (selectedSecurities == null || !selectedSecurities.Any())
            {
                return;
            }

            // Copies are built from Market and Code only, so the keys used for removal match the
            // form used by the dictionary.
            var arbitrageCodes = new List<Security>();

            foreach (var security in selectedSecurities)
            {
                arbitrageCodes.Add(new Security(security.Market, security.Code));
            }

            var _quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
            foreach (var arbitrageCode in arbitrageCodes)
            {
                var ret = ParseRsp(await _quoteCore.DeleteDiyArbitrageAsyncV3(
                    arbitrageCode.Code.ToString()));

                if (ret.IsError)
                {
                    var operation = DiyArbitrageOperation.Delete;
                    ApmDiyArbi.CollectDiyArbitrageLog(operation.ToString(), ret.ErrorMsg, null, null, arbitrageCode.Code.ToString(), ret.ErrorNo);
                    LogHelper.Quote.LogError("DeleteDiyArbitrage error: " + ret.ErrorMsg);
                    return;
                }
                // A local removal happens only after that contract's server delete succeeds.
                _contractDic.Remove(arbitrageCode, out _);
            }

            // Raised once for the whole batch, after all deletions succeed.
            DiyArbitrageListChanged?.Invoke(_contractDic.Keys.ToList());

            await SaveLocalAndUpload();
        }

        /// <summary>
        /// Any server failure is collapsed to ErrorNo -1, and the server's message is kept. On
        /// success the contract leaves _contractDic only; _contractDicAll keeps it.
        /// </summary>
        public static async Task<ResultInfo> DeleteDiyArbitrage(Security security)
        {
            var ret = ParseRsp(await ServiceLocator.GetService<IQuoteDataCore>().DeleteDiyArbitrageAsyncV3(
                    security.Code.ToString()));

            if (ret.IsError)
            {
                var operation = DiyArbitrageOperation.Delete;
                ApmDiyArbi.CollectDiyArbitrageLog(operation.ToString(), ret.ErrorMsg, null, null, security.Code.ToString(), ret.ErrorNo);
                LogHelper.Quote.LogError("DeleteDiyArbitrage error: " + ret.ErrorMsg);
                return new ResultInfo(-1, ret.ErrorMsg);
            }

            _contractDic.Remove(security, out _);
            DiyArbitrageListChanged?.Invoke(_contractDic.Keys.ToList());

            await SaveLocalAndUpload();

            return new ResultInfo(0, "ok");
        }

        /// <summary>
        /// Uses _contractDicAll, so deleted or renamed contracts are still returned. An unknown
        /// security gets a new empty ArbitrageContract, never null.
        /// </summary>
        public static async Task<ArbitrageContract> GetDiyArbitrageContract(Security security)
        {
            await InitArbitrageContractList();

            if (_contractDicAll.ContainsKey(security))
            {
                return _contractDicAll[security];
            }

            return new ArbitrageContract();
        }

        public static async Task<List<ArbitrageContract>> GetDiyArbitrageContractList()
        {
            await InitArbitrageContractList();

            return _contractDic.Values.ToList();
        }

        /// <summary>
        /// Places the contract above all others. Example: sort orders 3, 5 and 7 give the moved
        /// contract 8. Other contracts keep their values.
        /// </summary>
        public static async Task MoveToTopAsync(Security security)
        {
            await InitArbitrageContractList();

            if (!_contractDic.ContainsKey(security))
            {
                return;
            }

            // Max cannot throw here, because the ContainsKey check above guarantees at least one
            // value.
            var top = _contractDic.Values.Max(c => c.SortOrder);
            _contractDic[security].SortOrder = top + 1;

            DiyArbitrageListChanged?.Invoke(_contractDic.Keys.ToList());

            await SaveLocalAndUpload();
        }

        /// <summary>
        /// Mirrors MoveToTopAsync. Example: sort orders 3, 5 and 7 give the moved contract 2.
        /// </summary>
        public static async Task MoveToBottomAsync(Security security)
        {
            await InitArbitrageContractList();

            if (!_contractDic.ContainsKey(security))
            {
                return;
            }

            var bottom = _contractDic.Values.Min(c => c.SortOrder);
            _contractDic[security].SortOrder = bottom - 1;

            DiyArbitrageListChanged?.Invoke(_contractDic.Keys.ToList());

            await SaveLocalAndUpload();
        }

        /// <summary>
        /// The cache is checked first. On a miss, the infix parts are joined with no separator. An
        /// empty result is returned but not cached, so it is computed again on the next call.
        /// </summary>
        public static async Task<string> GetInFixShowTip(Security security)
        {
            if (_dicInFixExp.TryGetValue(security, out var infixExpStr))
            {
                return infixExpStr;
            }

            var infixList = await GetInFixShowList(security);
            infixExpStr = string.Join("", infixList);
            if (!string.IsNullOrEmpty(infixExpStr))
            {
                _dicInFixExp[security] = infixExpStr;
            }

            return infixExpStr;
        }

        /// <summary>
        /// Parses the contract's Detail into infix display tokens. An unknown security or an empty
        /// Detail gives an empty list.
        /// </summary>
        public static async Task<List<string>> GetInFixShowList(Security security)
        {
            var arbitrageContract = await GetDiyArbitrageContract(security);
            if (!string.IsNullOrEmpty(arbitrageContract.Detail))
            {
                return new DiyArbitrageParseInfo(arbitrageContract.Detail).GetInfixShowList();
            }

            return new List<string>();
        }

        /// <summary>
        /// Progress comes from the local timer in PollingCalculateStatus, not from the server.
        /// </summary>
        public static CalculateResult GetDiyArbitrageCalculateResult(Security security)
        {
            var ret = new CalculateResult();
            if (_dicCalculating.ContainsKey(security))
            {
                ret.Status = CalculateStatus.Calculating;
                ret.ProgressValue = _dicCalculating[security];
            }
            else
            {
                // Any security not in progress reports Success, including ones that do not exist.
                ret.Status = CalculateStatus.Success;
            }

            return ret;
        }

        /// <summary>
        /// The result follows dictionary order, not the order of codes. Codes with no matching
        /// contract are simply absent.
        /// </summary>
        public static async Task<List<Security>> FindSecuritiesByCodes(List<string> codes)
        {
            await InitArbitrageContractList();

            var ret = new List<Security>();

            foreach (var security in _contractDic.Keys)
            {
                if (codes.Contains(security.Code.ToString()))
                {
                    ret.Add(security);
                }
            }

            return ret;
        }

        #endregion

        #region other,not call by gui

        public static async Task<bool> Contains(Security security)
        {
            await InitArbitrageContractList();

            if (_contractDic.ContainsKey(security))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The synchronous variant. It starts initialisation without waiting, so it reads whatever
        /// both maps hold now, which before initialisation is the file data loaded by the static
        /// constructor.
        /// </summary>
        public static ArbitrageContract TryGetDiyArbitrageContract(Security security)
        {
            InitArbitrageContractList();

            if (_contractDicAll.ContainsKey(security))
            {
                return _contractDicAll[security];
            }

            return new ArbitrageContract();
        }

        public static uint TryGetDiyArbitrageCodeDecimal(Security security)
        {
            var arbitrageContract = TryGetDiyArbitrageContract(security);
            return arbitrageContract.Digits;
        }

        /// <summary>
        /// Unlike GetInFixShowTip, it uses GetInfixShowTip from the parser and caches the result
        /// whenever Detail is non-empty.
        /// </summary>
        public static string TryGetInFixShowTip(Security security)
        {
            if (_dicInFixExp.TryGetValue(security, out var infixExpStr))
            {
                return infixExpStr;
            }

            var arbitrageContract = TryGetDiyArbitrageContract(security);
            if (!string.IsNullOrEmpty(arbitrageContract.Detail))
            {
                infixExpStr = new DiyArbitrageParseInfo(arbitrageContract.Detail).GetInfixShowTip();
                _dicInFixExp[security] = infixExpStr;
                return infixExpStr;
            }

            return string.Empty;
        }

        /// <summary>
        /// A name is rejected only when another contract has it under a different code. On add,
        /// contractCode is null, so any equal name is rejected. On modify, the contract's own code
        /// is excluded. The comparison is case-sensitive.
        /// </summary>
        public static ResultInfo CheckName(string contractName, string contractCode = null)
        {
            var contractList = _contractDic.Values.ToList();
            // Example: an existing contract named "A" with code "X". Checking ("A", "X") passes,
            // while ("A", null) or ("A", "Y") returns NAME_REPEATED (-105).
            if (contractList.Any() && contractList.Find(r => string.Compare(r.Name, contractName) == 0 && string.Compare(contractCode, r.Code) != 0) != null)
            {
                return new ResultInfo(NAME_REPEATED, "name repeated");
            }

            return new ResultInfo(0, "ok");
        }

        /// <summary>
        /// The event is a Func, so with several handlers only the last one's result counts. No
        /// handler gives null, which is read as false.
        /// </summary>
        public static bool GetIsStrategyRunning(Security security)
        {
            var ret = IsStrategyRunning?.Invoke(security);
            return ret.HasValue && ret.Value;
        }

        #endregion

        #region private

        const string ConfigFileName = "arbitrage-contracts.json";

        private static bool _isInitVariety = false;

        /// <summary>
        /// Keys are rebuilt from each stored code. A duplicate code in the file overwrites the
        /// earlier entry.
        /// </summary>
        private static void LoadLocalArbitrageContractList()
        {
            var contracts = LoadFile();
            foreach (var contract in contracts)
            {
                var security = DiyArbitrageHelper.GetSecurity(contract.Code);
                _contractDic[security] = contract;
                _contractDicAll[security] = contract;
            }
        }

        /// <summary>
        /// A double-checked guard: a cheap flag test first, then a second test inside the lock, so
        /// concurrent first callers trigger only one server load.
        /// </summary>
        private static async Task InitArbitrageContractList()
        {
            if (_isInited)
            {
                return;
            }

            using (await _lockAsync.LockAsync())
            {
                if (_isInited)
                {
                    return;
                }

                await UpdateDiyArbitrageList();
            }
        }

        /// <summary>
        /// Loads from the server, or from the file if the server fails. It then merges trade
        /// arguments from UGC, or from the file if UGC yields nothing, rebuilds _contractDic and
        /// writes the file. It sets _isInited only when it gets that far.
        /// </summary>
        private static async Task UpdateDiyArbitrageList()
        {
            await PreInit();

            var ret = ParseRequestRsp(await ServiceLocator.GetService<IQuoteDataCore>().RequestDiyArbitrageListAsyncV3());
            // A successful reply with no contract_info array has null Data. The null becomes an
            // empty list, so the server can clear all contracts.
            var contractList = ret.Data ?? new List<ArbitrageContract>();
            if (ret.IsError)
            {
                var operation = DiyArbitrageOperation.Query;
                ApmDiyArbi.CollectDiyArbitrageLog(operation.ToString(), ret.ErrorMsg, null, null, null, ret.ErrorNo);
                LogHelper.Quote.LogError("InitDiyArbitrageList error: " + ret.ErrorMsg);

                // 本地获取
                contractList = LoadFile();

                // With the server down and no file data, it returns early. _contractDic and
                // _isInited stay as they were, so the next initialisation call retries.
                if (!contractList.Any())
                {
                    return;
                }
                else
                {
                    LogHelper.Quote.LogError("load DiyArbitrageList cache success");
                }
            }

            var contractListLocal = new List<ArbitrageContract>();
            // RequestUgcContractList also reports an error when versions match or UGC is older. In
            // those cases the file is the source of trade arguments.
            var retUgc = await RequestUgcContractList();
            if (!retUgc.IsError)
            {
                contractListLocal = retUgc.Data;
            }
            else
            {
                contractListLocal = LoadFile();
            }

            // The map is cleared only after both sources are ready. A concurrent reader could
            // briefly see it empty or partly filled.
            _contractDic.Clear();
            foreach (var contract in contractList)
            {
                // Contracts are matched with the == operator as ArbitrageContract defines it.
                // Matched contracts take their trade arguments from the local copy, while the
                // server keeps authority over name, code and detail.
                var localContract = contractListLocal.Find(r => r == contract);
                if (localContract != null)
                {
                    contract.CopyTradeArgs(localContract);
                }
                // Contracts that have no leg order arguments from either source get a default set
                // from InitSendOrderList.
                if (contract.SendOrderArgList == null || !contract.SendOrderArgList.Any())
                {
                    contract.InitSendOrderList();
                }
                var security = DiyArbitrageHelper.GetSecurity(contract.Code);
                _contractDic[security] = contract;
                _contractDicAll[security] = contract;
            }

            // The file always holds the latest merged list, so the next start-up or a server
            // failure can fall back to it.
            SaveFile(_contractDic.Values.ToList());

            _isInited = true;
        }

        /// <summary>
        /// Variety data and option codes are loaded before any server reply is parsed, presumably
        /// because parsing or leg lookups use them.
        /// </summary>
        private static async Task PreInit()
        {
            if (!_isInitVariety)
            {
                // The flag stores the init result, so a failed init is tried again on the next
                // call.
                _isInitVariety = await VarietyManager.InitVariety();
            }


            if (!QuerySupport.OptionCodes.Any())
            {
                await QuerySupport.LoadOptionCodesByMarketAsync();
            }
        }

        /// <summary>
        /// Does nothing if the security is not in the current list. Otherwise it overwrites every
        /// trade field on the stored contract object with values from arg.
        /// </summary>
        private static void UpdateArbitrageContract(Security newSecurity, AddArbitrageContractArg arg)
        {
            if (!_contractDic.ContainsKey(newSecurity))
            {
                return;
            }

            _contractDic[newSecurity].TradeStrategy = arg.Strategy;
            _contractDic[newSecurity].AllOrderType = arg.AllOrderType;
            _contractDic[newSecurity].InitiativeLeg = arg.InitiativeLeg;
            _contractDic[newSecurity].InitiativeOrderType = arg.InitiativeOrderType;
            _contractDic[newSecurity].InitiativeFollowType = arg.InitiativeFollowType;
            _contractDic[newSecurity].UnInitiativeFollowType = arg.UnInitiativeFollowType;
            _contractDic[newSecurity].IsRiskManagementOpen = arg.IsRiskManagementOpen;
            _contractDic[newSecurity].FollowTickAmount = arg.FollowTickAmount;
            _contractDic[newSecurity].FollowCount = arg.FollowCount;

            // The list is replaced, not merged. Each leg argument is copied into a new
            // DiyArbitrageLegArg with a new DiyLeg built from market and code strings.
            _contractDic[newSecurity].SendOrderArgList = [];
            foreach (var sendOrderArg in arg.SendOrderArgList)
            {
                var newSendOrderArg = new DiyArbitrageLegArg
                {
                    Leg = new DiyLeg(sendOrderArg.Leg.MarketStr, sendOrderArg.Leg.CodeStr),
                    HedgeFlag = sendOrderArg.HedgeFlag,
                    OrderCommand = sendOrderArg.OrderCommand,
                    OrderSide = sendOrderArg.OrderSide,
                    Quantity = sendOrderArg.Quantity,
                    IsCalculate = sendOrderArg.IsCalculate,
                    IsInitiative = sendOrderArg.IsInitiative,
                };
                _contractDic[newSecurity].SendOrderArgList.Add(newSendOrderArg);
            }
        }

        /// <summary>
        /// It simulates progress rather than asking the server. A second call for a security
        /// already in progress is ignored, so only one timer runs per security.
        /// </summary>
        private static void PollingCalculateStatus(Security security)
        {
            if (_dicCalculating.ContainsKey(security))
            {
                return;
            }

            // Fire-and-forget: the caller does not wait for the roughly 50-second run, and
            // exceptions outside the inner try are not seen by the caller.
            _ = Task.Run(async () =>
            {
                var progress = 0.0;
                var step = 2;
                // Fifty steps of 2 with a one-second delay each give progress 2, 4, … 100 over
                // about 50 seconds.
                for (var i = 0; i < 50; i++)
                {
                    progress += step;
                    _dicCalculating[security] = progress;

                    try
                    {
                        DiyArbitrageDataCalculating?.Invoke(security, progress);
                    }
                    catch (Exception ex)
                    {
                        APMException.AddQuoteExceptionAndLocal(ex, "DiyArbitrageManager.PollingCalculateStatus", "");
                    }

                    await Task.Delay(1000);
                }

                // The entry is removed before DiyArbitrageDataReady fires, so a handler that
                // queries the status sees Success.
                _dicCalculating.Remove(security);
                DiyArbitrageDataReady?.Invoke(security);
            });
        }

        /// <summary>
        /// Writes the list as JSON to the config directory. A null list is skipped, and write
        /// errors are logged rather than thrown.
        /// </summary>
        private static void SaveFile(List<ArbitrageContract> contracts)
        {
            try
            {
                if (contracts != null)
                {
                    LogHelper.Quote.LogInfo($"diyarbitrage savetofile,count:{contracts.Count}");
                    var filePath = Path.Combine(DiyArbitrageHelper.GetConfigDir(), ConfigFileName);
                    JsonHelper.SaveJsonFile(contracts, filePath);
                }
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "DiyArbitrageManager.SaveFile", "");
            }
        }

        /// <summary>
        /// Never returns null. A missing file, a null deserialised result or any exception all give
        /// an empty list.
        /// </summary>
        private static List<ArbitrageContract> LoadFile()
        {
            var emptyList = new List<ArbitrageContract>();

            try
            {
                var filePath = Path.Combine(DiyArbitrageHelper.GetConfigDir(), ConfigFileName);
                if (!File.Exists(filePath))
                {
                    return emptyList;
                }
                var arbitrageList = JsonHelper.ReadJsonFileData<List<ArbitrageContract>>(filePath, out var isMapped);
                return arbitrageList ?? emptyList;
            }
            catch (Exception e)
            {
                APMException.AddQuoteExceptionAndLocal(e, "DiyArbitrageManager.LoadFile", "");
                return emptyList;
            }
        }

        /// <summary>
        /// The file is written before the upload. The upload result is ignored, so a UGC failure
        /// does not fail the caller.
        /// </summary>
        private static async Task SaveLocalAndUpload()
        {
            SaveFile(_contractDic.Values.ToList());
            await UploadContractList();
        }

        /// <summary>
        /// An ErrorNo of -1 covers both real failures and the cases where no update is needed.
        /// Callers only learn whether fresh UGC data was returned.
        /// </summary>
        private static async Task<ResultInfo<List<ArbitrageContract>>> RequestUgcContractList()
        {
            var qryRet = await UgcWebHelper.QueryAsync(UgcBizTypes.DiyArbitrageBizType, [UgcBizTypes.ContractListModule]);
            if (qryRet.IsError || !qryRet.Data.Any())
            {
                LogHelper.Trade.LogError("RequestUgcContractList error: " + qryRet.ErrorMsg);
                return new ResultInfo<List<ArbitrageContract>>(-1, "请求UGC接口失败");
            }

            var contractModuleValue = qryRet.Data.Find(r => r.Module == UgcBizTypes.ContractListModule);
            if (contractModuleValue == null)
            {
                return new ResultInfo<List<ArbitrageContract>>(-1, "UGC不存在套利合约配置");
            }

            var localVersion = UgcVersionConfigManager.Instance.GetVersion(UgcBizTypes.DiyArbitrageBizType, UgcBizTypes.ContractListModule);

            // If the versions are equal, UGC has nothing new, and the caller falls back to the
            // file.
            if (contractModuleValue.Version == localVersion)
            {
                return new ResultInfo<List<ArbitrageContract>>(-1, "本地版本号与UGC版本号一致，无需更新");
            }
            else if (contractModuleValue.Version < localVersion)
            {
                // UGC holds an older version than this client has stored, so the local list is
                // pushed to bring UGC up to date.
                await UploadContractList();
                return new ResultInfo<List<ArbitrageContract>>(-1, "UGC版本号小于本地版本号");
            }

            // The contract list is read from the "value" field of the first array element.
            var jsonArray = JsonHelper.ParseArray(contractModuleValue.JsonString);
            var jsonNode = jsonArray?[0]?["value"];
            if (jsonArray == null || jsonArray.Count == 0 || jsonNode == null)
            {
                return new ResultInfo<List<ArbitrageContract>>(-1, "UGC数据json序列化失败");
            }

            var contractListLocal = JsonHelper.DeserializeObjectByString<List<ArbitrageContract>>(jsonNode.ToString());
            // The UGC version is stored only after parsing succeeds, so a later call with the same
            // version is treated as nothing to update.
            UgcVersionConfigManager.Instance.SetVersion(UgcBizTypes.DiyArbitrageBizType, UgcBizTypes.ContractListModule, contractModuleValue.Version);

            return new ResultInfo<List<ArbitrageContract>>(0, "ok", contractListLocal ?? new List<ArbitrageContract>());
        }

        /// <summary>
        /// Sends the current list together with the last known version. On success the version from
        /// the response is stored, which keeps later pushes and queries comparing against the
        /// latest upload.
        /// </summary>
        private static async Task<ResultInfo> UploadContractList()
        {
            var contractModuleVersion = UgcVersionConfigManager.Instance.GetVersion(UgcBizTypes.DiyArbitrageBizType, UgcBizTypes.ContractListModule);

            var dic = new Dictionary<string, string>();
            var contractListJson = JsonHelper.SerializeObjectByModel(_contractDic.Values.ToList());
            dic["content"] = contractListJson;

            var modifyRet = await UgcWebHelper.ModifyAsync(UgcBizTypes.DiyArbitrageBizType, UgcBizTypes.ContractListModule, contractModuleVersion, dic);
            if (modifyRet.IsError)
            {
                return new ResultInfo(modifyRet.ErrorNo, modifyRet.ErrorMsg);
            }

            UgcVersionConfigManager.Instance.SetVersion(UgcBizTypes.DiyArbitrageBizType, UgcBizTypes.ContractListModule, modifyRet.Data);

            return new ResultInfo(0, "ok");
        }

        /// <summary>
        /// Runs from the event bus as async void, so all errors must be caught here. Only entries
        /// for the contract-list module are acted on.
        /// </summary>
        private static async void OnDiyArbitragePushed(string data)
        {
            try
            {
                var nodes = JsonHelper.ParseArray(data);
                if (nodes == null)
                {
                    return;
                }

                foreach (var node in nodes)
                {
                    if (node == null)
                    {
                        continue;
                    }

                    var moduleStr = node["module"]?.ToString();
                    var verStr = node["ver"]?.ToString();

                    if (moduleStr == UgcBizTypes.ContractListModule)
                    {
                        // A non-numeric version stops the whole loop, including any later entries.
                        if (!int.TryParse(verStr, out var localVersion))
                        {
                            break;
                        }

                        var remoteVersion = UgcVersionConfigManager.Instance.GetVersion(UgcBizTypes.DiyArbitrageBizType, UgcBizTypes.ContractListModule);
                        // remoteVersion holds the version stored on this client, and localVersion
                        // holds the one in the push. A reload happens only when the pushed version
                        // is newer. Example: stored 5 and pushed 6 reloads; stored 6 and pushed 6
                        // stops.
                        if (remoteVersion >= localVersion)
                        {
                            break;
                        }
                        else
                        {
                            await RequestDiyArbitrageList();
                            return;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                APMException.AddTradeExceptionAndLocal(exception, "DiyArbitrageContractManager.OnDiyArbitragePushed", "");
            }
        }

        /// <summary>
        /// Turns a raw server reply into a ResultInfo using local codes for transport problems and
        /// the server's own code otherwise.
        /// </summary>
        private static ResultInfo ParseRsp(string replyStr)
        {
            // An empty reply is read as a failed request (-102).
            if (replyStr.Length == 0)
            {
                return new ResultInfo(REQUEST_FAILED, "request failed");
            }

            var jsonObject = JsonHelper.ParseObject(replyStr);
            if (jsonObject == null)
            {
                return new ResultInfo(RSP_NO_CODE, "request failed");
            }

            var codeStr = jsonObject["code"]?.ToString() ?? string.Empty;
            var msgStr = jsonObject["message"]?.ToString() ?? string.Empty;

            // A missing or non-integer code gives RSP_NO_CODE (-103) and keeps the server message.
            if (!int.TryParse(codeStr, out var code))
            {
                return new ResultInfo(RSP_NO_CODE, msgStr);
            }

            // Non-zero server codes, such as those in SERVER_ERROR_CODES, are returned as they
            // are, with the server's message.
            if (code != 0)
            {
                return new ResultInfo(code, msgStr);
            }

            return new ResultInfo(0, "ok");
        }

        /// <summary>
        /// Builds contracts from content.contract_info. Only name, code, detail, update time and
        /// the optional "spread" digits are set, and trade arguments are added later by the merge.
        /// </summary>
        private static ResultInfo<List<ArbitrageContract>> ParseRequestRsp(string replyStr)
        {
            var ret = ParseRsp(replyStr);
            if (ret.IsError)
            {
                return new ResultInfo<List<ArbitrageContract>>(ret.ErrorNo, ret.ErrorMsg);
            }

            var contentObj = ParseContentObject(replyStr);

            var contractArray = contentObj?["contract_info"] as JsonArray;

            // Success with no Data, which UpdateDiyArbitrageList treats as an empty list.
            if (contractArray == null)
            {
                return new ResultInfo<List<ArbitrageContract>>(0, "ok");
            }

            var list = new List<ArbitrageContract>();
            foreach (var contractObj in contractArray)
            {
                if (contractObj == null)
                {
                    continue;
                }

                var nameStr = contractObj["contract_name"]?.ToString();
                var codeStr = contractObj["contract_code"]?.ToString();
                var detailStr = contractObj["contract_detail"]?.ToString();
                var timeStr = contractObj["update_time"]?.ToString();

                // Entries missing a name, code or detail are dropped silently.
                if (string.IsNullOrEmpty(nameStr) || string.IsNullOrEmpty(codeStr) || string.IsNullOrEmpty(detailStr))
                {
                    continue;
                }

                var contract = new ArbitrageContract
                {
                    Name = nameStr,
                    Code = codeStr,
                    Detail = detailStr,
                    CreateTime = timeStr
                };
                // "spread" is stored as Digits only if it parses as an unsigned integer. Otherwise
                // the contract keeps its default.
                if (contractObj["spread"] != null && uint.TryParse(contractObj["spread"].ToString(), out var digit))
                {
                    contract.Digits = digit;
                }

                list.Add(contract);
            }

            // Ordered descending by ArbitrageContractComparer. This order becomes the insertion
            // order of _contractDic on reload.
            var sorted = list.OrderByDescending(r => r, new ArbitrageContractComparer());
            return new ResultInfo<List<ArbitrageContract>>(0, "ok", sorted.ToList());
        }

        /// <summary>
        /// Extracts content.contract_code from a successful add reply. A missing node gives
        /// RSP_NO_CONTRACT_CODE (-104).
        /// </summary>
        private static ResultInfo<string> ParseAddRsp(string replyStr)
        {
            var ret = ParseRsp(replyStr);
            if (ret.IsError)
            {
                return new ResultInfo<string>(ret.ErrorNo, ret.ErrorMsg);
            }

            var contentObj = ParseContentObject(replyStr);

            var contractCodeNode = contentObj?["contract_code"];

            if (contractCodeNode == null)
            {
                return new ResultInfo<string>(RSP_NO_CONTRACT_CODE, "rsp no contract code");
            }

            return new ResultInfo<string>(0, "ok", contractCodeNode.ToString());
        }

        /// <summary>
        /// Same extraction as ParseAddRsp, used on modify replies, which can carry a changed
        /// contract code.
        /// </summary>
        private static ResultInfo<string> ParseModifyRsp(string replyStr)
        {
            var ret = ParseRsp(replyStr);
            if (ret.IsError)
            {
                return new ResultInfo<string>(ret.ErrorNo, ret.ErrorMsg);
            }

            var contentObj = ParseContentObject(replyStr);

            var contractCodeNode = contentObj?["contract_code"];

            if (contractCodeNode == null)
            {
                return new ResultInfo<string>(RSP_NO_CONTRACT_CODE, "rsp no contract code");
            }

            return new ResultInfo<string>(0, "ok", contractCodeNode.ToString());
        }

        /// <summary>
        /// The reply's "content" may be a JSON object or a string that holds JSON. Both are turned
        /// into a JsonObject, or null when absent.
        /// </summary>
        private static JsonObject? ParseContentObject(string replyStr)
        {
            var rootObj = JsonHelper.ParseObject(replyStr);
            var contentNode = rootObj?["content"];
            if (contentNode == null)
            {
                return null;
            }

            if (contentNode is JsonObject jsonObject)
            {
                return jsonObject;
            }

            // A string value is parsed as its own JSON document. Example:
            // "content":"{\"contract_code\":\"X\"}" becomes an object with contract_code.
            if (contentNode is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var contentJson) && !string.IsNullOrEmpty(contentJson))
            {
                return JsonHelper.ParseObject(contentJson);
            }

            // Any other node kind is parsed from its JSON text. That only yields an object if the
            // text is one, so arrays and numbers end up as null.
            return JsonHelper.ParseObject(contentNode.ToString());
        }

        #endregion
    }
}
