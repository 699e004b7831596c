/*
 * Caches contract metadata per product class and answers lookups about contracts, exchanges,
 * companies and downloadable files. InitTradeContractInfosByQuotesAsync refreshes any stale type
 * at most once per CONTRACTINTERVAL. It builds ContractInfo lists from CodeDBManager code models
 * and VarietyManager variety data, fetches trade-contract and inactive-contract lists over HTTP,
 * and then flattens everything into ContractInfosFromQuotes under LockObjDic. Several lookups
 * depend on earlier loads: LoadOptionCodesByMarketAsync fills OptionCodes for the option-code
 * mappings, and GetOptionExpireDay fills the cache read by GetOptionExpireDayBySymbol. InitCompany
 * chains GetCompanies and ConvertCompany to publish CompanyCollection.Companies, and LoadAuthFile
 * and LoadCertFile download files through DownloadFile with an MD5 check.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.FuturesWeb;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

using GalvaRia.Http;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Interface = GalvaRia.Interface;
using GalvaRia.Logging;

namespace GalvaRia.ServiceBase.SecurityData
{
    /// <summary>
    /// Every member is static, so the caches below are process-wide and shared by every caller and
    /// by the parallel refresh tasks.
    /// </summary>
    public static class QuerySupport
    {
        /// <summary>
        /// 初始化数据类型
        /// </summary>
        public enum InitDataType
        {
            /// <summary>
            /// The members serve as keys into _dataInited, and the contract-list members refreshed
            /// by InitTradeContractInfos also key _dicTypeContracts.
            /// </summary>
            FuturesVariety,
            OptionsVariety,
            ArbitrageVariety,
            FuturesContractInfos,
            OptionContractInfos,
            ArbitrageContractInfos,
            StockOptionContractInfos,
            StockContractInfos,
            TasContractInfos,
            Company,
            /// <summary>
            /// InactiveContractInfos and TradeContractInfos only get refresh timestamps, because
            /// their data lives in _dicQryInactiveInfos and _dicFuturesContractInfos rather than in
            /// _dicTypeContracts.
            /// </summary>
            InactiveContractInfos,
            TradeContractInfos
        }
        /// <summary>
        /// Holds the time of the last load per type, and a type is reloaded when it has no entry or
        /// its entry is at least CONTRACTINTERVAL old. A ConcurrentDictionary is used because the
        /// refresh tasks write here from thread-pool threads at the same time.
        /// </summary>
        private static readonly ConcurrentDictionary<InitDataType, DateTime> _dataInited = new ConcurrentDictionary<InitDataType, DateTime>();

        /// <summary>
        /// LoadCompanyInfo replaces this list as a whole, and it also clears the current instance
        /// first, so callers holding the old list see it emptied.
        /// </summary>
        public static List<CompanyInfo> CompanyInfos { get { return _companyInfos; } private set { _companyInfos = value; } }
        private static List<CompanyInfo> _companyInfos = new List<CompanyInfo>();



        /// <summary>
        /// GetExchangeByMarketCode checks these fund and index market names first, before any enum
        /// parsing. For example, the ShanghaiFund market string resolves to SSE.
        /// </summary>
        static readonly Dictionary<string, Exchange_F> MarketStockDic = new Dictionary<string, Exchange_F>
        {
            { Markets.ShanghaiFund.ToString(), Exchange_F.SSE },
            { Markets.ShenzhenFund.ToString(), Exchange_F.SZSE },
            { Markets.ShanghaiIndex.ToString(), Exchange_F.SSIndex},
            { Markets.ShenzhenIndex.ToString(),Exchange_F.SZIndex}
        };

        /// <summary>
        /// GetExchangeByMarketCode searches this in reverse, from value to exchange. INE and SHFE
        /// share the same value, and the reverse search skips INE so the result is SHFE. The
        /// empty-string values are never matched, because an empty name returns NONE before this
        /// map is consulted.
        /// </summary>
        public static readonly Dictionary<Exchange_F, string> MarketFutDic = new Dictionary<Exchange_F, string>
        {
            { Exchange_F.CFFEX, Markets.IndexFuture.ToString() },
            { Exchange_F.CZCE, Markets.ZhengZhouFutures.ToString() },
            { Exchange_F.DCE, Markets.DaLianFutures.ToString() },
            { Exchange_F.INE, Markets.ShangHaiFutures.ToString() },
            { Exchange_F.SHFE, Markets.ShangHaiFutures.ToString() },
            { Exchange_F.SSE, "" },
            { Exchange_F.SZSE, "" },
            { Exchange_F.NONE, "" },
            { Exchange_F.GFEX, Markets.GuangZhouFutures.ToString() },
            { Exchange_F.SSIndex, Markets.ShanghaiIndex.ToString() },
            { Exchange_F.SZIndex, Markets.ShenzhenIndex.ToString() }
        };

        /// <summary>
        /// Maps each exchange to its option market names, with two names each for CZCE and DCE.
        /// GetExchangeByMarketCode searches this last, and it also skips INE here because SHOption
        /// is listed under both INE and SHFE.
        /// </summary>
        public static readonly Dictionary<Exchange_F, List<string>> MarketOptionDic = new Dictionary<Exchange_F, List<string>>
        {
            { Exchange_F.CFFEX, new List<string>(){ Markets.IndexOption.ToString() }},
            { Exchange_F.CZCE, new List<string>(){ Markets.ZZOption.ToString(), Markets.ZZSOption.ToString()} },
            { Exchange_F.DCE, new List<string>(){ Markets.DLOption.ToString(), Markets.DLSOption.ToString() }},
            { Exchange_F.INE, new List<string>(){ Markets.SHOption.ToString() }},
            { Exchange_F.SHFE, new List<string>(){ Markets.SHOption.ToString() }},
            { Exchange_F.SSE, new List<string>(){ "" }},
            { Exchange_F.SZSE, new List<string>(){ ""  }},
            { Exchange_F.NONE, new List<string>(){ ""  }},
            { Exchange_F.GFEX, new List<string>(){ Markets.GZOption.ToString() }}
        };


        /// <summary>
        /// Guards both _dicTypeContracts and the rebuild of ContractInfosFromQuotes. Code outside
        /// this class that reads ContractInfosFromQuotes can take the same lock so it never sees
        /// the list half rebuilt.
        /// </summary>
        public static object LockObjDic = new object();
        /// <summary>
        /// UpdateContractsDic replaces each list whole rather than merging into it. GetContracts
        /// returns these stored instances directly, not copies.
        /// </summary>
        private static Dictionary<InitDataType, List<ContractInfo>> _dicTypeContracts = new Dictionary<InitDataType, List<ContractInfo>>();
        /// <summary>
        /// Maps a contract code to its inactive flag. GetInactiveContractInfosAsync clears it and
        /// refills it with true entries, while IsInactive adds false entries for codes it could not
        /// find.
        /// </summary>
        private static Dictionary<string, bool> _dicQryInactiveInfos = new Dictionary<string, bool>();

        // 交易合约信息
        private static Dictionary<string, FutureTradeContract> _dicFuturesContractInfos = new Dictionary<string, FutureTradeContract>();
        /// <summary>
        /// These are the two quote fields requested by GetOptionExpireDay, where the expire day is
        /// preferred and the exercise day is the fallback.
        /// </summary>
        private static readonly List<QuoteField> _expireDayField = new List<QuoteField>() { QuoteFields.option_expire_day, QuoteFields.option_exercise_day };

        // 合约信息
        public static List<ContractInfo> ContractInfosFromQuotes = new List<ContractInfo>();

        /// <summary>
        /// Maps an InstrumentId to an option expiry date. It grows across GetOptionExpireDay calls,
        /// is never cleared here, and is handed to callers as the live instance.
        /// </summary>
        private static Dictionary<string, DateTime> _dicOptionExpireDay = new Dictionary<string, DateTime>();

        /// <summary>
        /// A type loaded within the last 30 minutes is skipped. For example, a type loaded at
        /// minute 0 is skipped by a call at minute 20 and reloaded by a call at minute 30.
        /// </summary>
        private static TimeSpan CONTRACTINTERVAL = new TimeSpan(0, 30, 0);

        /// <summary>
        /// Translates between exchange trade codes and JALSAVAN codes, and stays empty until
        /// LoadOptionCodesByMarketAsync has run.
        /// </summary>
        public static List<JALSAVANOptionCode> OptionCodes { get; private set; } = new List<JALSAVANOptionCode>();

        //JALSAVAN--------------START 
        public static Security ConvertSymbolToSecurity(string symbol, Exchange_F exchange)
        {
            // An empty symbol cannot be parsed, so the method returns null instead of a Security.
            if (string.IsNullOrEmpty(symbol))
                return null;
            //from symbol to display code
            var codeTemp = new Code_F(symbol, exchange);
            // Returns null when Code_F could not parse the symbol for this exchange.
            if (codeTemp.IsBad)
                return null;

            // fallback
            if (codeTemp.CodeModel == null)
            {
                // When the parsed code has no code model, the method looks up the symbol alone,
                // without the exchange, and accepts the result only if both the market code and
                // the code are non-empty.
                var codeModel = CodeDBManager.GetCodeModelByCode(symbol);
                if (codeModel != null && !string.IsNullOrEmpty(codeModel.MarketCode) && !string.IsNullOrEmpty(codeModel.Code))
                {
                    var securityTemp = new Security(codeModel.MarketCode, codeModel.Code);
                    return !Security.IsNullOrBad(securityTemp) ? securityTemp : null;
                }
                return null;
            }

            // From this point on CodeModel is non-null, so the market is the code model's
            // MarketCode.
            var market = GetMarketString(codeTemp);

            //期权转换成tas code
            string strCode = codeTemp.DisplayCode;
            if (codeTemp.CodeModel != null)
            {
                // The code model's Code replaces the display code as the code of the Security.
                strCode = codeTemp.CodeModel.Code;
            }
            else if (codeTemp.ProductClass == ProductClass.Option)
            {
                var option = OptionCodes.Find(x => x.TradeCode.Equals(codeTemp.InstrumentId));
                if (option != null)
                {
                    strCode = option.JALSAVANCode;
                }
            }

            // A Security that IsNullOrBad rejects is returned as null, so callers only ever
            // receive a usable Security or null.
            var security = new Security(market, strCode);
            return !Security.IsNullOrBad(security) ? security : null;
        }
        /// <summary>
        /// Returns null when the code has no code model, because nothing else supplies a market
        /// string here.
        /// </summary>
        public static string GetMarketString(Code_F code)
        {
            string mkStr = null;
            if (code.CodeModel != null)
                return code.CodeModel.MarketCode;
            return mkStr;
        }

        /// <summary>
        /// Makes up to two attempts, and InitTradeContractInfos returns false only when an
        /// exception reaches its catch. A second attempt reloads only the types still stale,
        /// because each type that already succeeded in the first attempt has had its timestamp
        /// refreshed.
        /// </summary>
        public static async Task<bool> InitTradeContractInfosByQuotesAsync(bool isSupportOption = true, bool isSupportArbitrage = true, bool isSupportStockOption = true)
        {
            var inited = false;
            for (int i = 0; i < 2; i++)
            {
                inited = await InitTradeContractInfos(isSupportOption, isSupportArbitrage, isSupportStockOption);
                if (inited)
                    break;
            }
            return inited;
        }

        /// <summary>
        /// The whole body runs on the thread pool. Each stale type gets its own Task.Run, which
        /// starts immediately, so all fetches run concurrently and are awaited before
        /// ContractInfosFromQuotes is rebuilt.
        /// </summary>
        private static async Task<bool> InitTradeContractInfos(bool isSupportOption, bool isSupportArbitrage, bool isSupportStockOption = true)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    Task taskFuturesContractInfos = null;
                    Task taskOptionContractInfos = null;
                    Task taskArbitrageContractInfos = null;
                    Task taskStockOptionContractInfos = null;
                    Task taskStockContractInfos = null;
                    Task taskInactiveContractInfos = null;
                    Task taskTradeContractInfos = null;
                    // A type is stale when it has no timestamp or its age is at least
                    // CONTRACTINTERVAL, and updateTime is reused as the out variable for every
                    // later check.
                    if (!_dataInited.TryGetValue(InitDataType.FuturesContractInfos, out var updateTime) || (DateTime.Now - updateTime) >= CONTRACTINTERVAL)
                    {
                        LogHelper.Trade.LogInfo($"InitTradeContractInfo begin");
                        taskFuturesContractInfos = Task.Run(() =>
                        {
                            var futuresResult = GetFuturesContractInfos();
                            // An error or an empty result is only logged, and the update still
                            // proceeds with whatever Data holds.
                            if (futuresResult.IsError || futuresResult.Data == null || futuresResult.Data.Count == 0)
                            {
                                LogHelper.Trade.LogError($"GetFuturesContractInfos Error：{futuresResult.ErrorMsg}...");
                            }
                            // The timestamp is set whenever Data is non-null, so an empty list
                            // also counts as loaded and is not retried for 30 minutes.
                            if (futuresResult.Data != null)
                                _dataInited[InitDataType.FuturesContractInfos] = DateTime.Now;
                            // UpdateContractsDic ignores null, so a failed fetch keeps the
                            // previously cached futures list.
                            UpdateContractsDic(InitDataType.FuturesContractInfos, futuresResult.Data);
                            LogHelper.Trade.LogInfo($"Get Futures ContractInfos Count：{(futuresResult.Data is not null ? futuresResult.Data.Count : 0)}...");
                        });
                    }

                    // Option contracts are refreshed only when the caller supports options. Here
                    // the cache is updated before the timestamp, the reverse of the futures block,
                    // but both happen inside the same task.
                    if (isSupportOption && (!_dataInited.TryGetValue(InitDataType.OptionContractInfos, out updateTime) || (DateTime.Now - updateTime) >= CONTRACTINTERVAL))
                    {
                        taskOptionContractInfos = Task.Run(() =>
                        {
                            var optionsResult = GetOptionContractInfos();
                            if (optionsResult.IsError || optionsResult.Data == null || optionsResult.Data.Count == 0)
                            {
                                LogHelper.Trade.LogError($"GetOptionContractInfos Error：{optionsResult.ErrorMsg}...");
                            }
                            UpdateContractsDic(InitDataType.OptionContractInfos, optionsResult.Data);
                            if (optionsResult.Data != null)
                                _dataInited[InitDataType.OptionContractInfos] = DateTime.Now;
                            LogHelper.Trade.LogInfo($"Get Option ContractInfos Count：{(optionsResult.Data is not null ? optionsResult.Data.Count : 0)}...");
                        });
                    }

                    // Stock option contracts are refreshed only when the caller passes
                    // isSupportStockOption, and they follow the same pattern as options.
                    if (isSupportStockOption && (!_dataInited.TryGetValue(InitDataType.StockOptionContractInfos, out updateTime) || (DateTime.Now - updateTime) >= CONTRACTINTERVAL))
                    {
                        taskStockOptionContractInfos = Task.Run(() =>
                        {
                            var optionsResult = GetStockOptionContractInfos();
                            if (optionsResult.IsError || optionsResult.Data == null || optionsResult.Data.Count == 0)
                            {
                                LogHelper.Trade.LogError($"GetStockOptionContractInfos Error：{optionsResult.ErrorMsg}...");
                            }
                            UpdateContractsDic(InitDataType.StockOptionContractInfos, optionsResult.Data);
                            if (optionsResult.Data != null)
                                _dataInited[InitDataType.StockOptionContractInfos] = DateTime.Now;
                            LogHelper.Trade.LogInfo($"Get StockOptionContractInfos Count：{(optionsResult.Data is not null ? optionsResult.Data.Count : 0)}...");
                        });
                    }

                    // Stock contracts are gated by the same isSupportStockOption flag as stock
                    // options, so both load together or not at all.
                    if (isSupportStockOption && (!_dataInited.TryGetValue(InitDataType.StockContractInfos, out updateTime) || (DateTime.Now - updateTime) >= CONTRACTINTERVAL))
                    {
                        taskStockContractInfos = Task.Run(() =>
                        {
                            var optionsResult = GetStockContractInfos();
                            if (optionsResult.IsError || optionsResult.Data == null || optionsResult.Data.Count == 0)
                            {
                                LogHelper.Trade.LogError($"GetStockOptionContractInfos Error：{optionsResult.ErrorMsg}...");
                            }
                            UpdateContractsDic(InitDataType.StockContractInfos, optionsResult.Data);
                            if (optionsResult.Data != null)
                                _dataInited[InitDataType.StockContractInfos] = DateTime.Now;
                            LogHelper.Trade.LogInfo($"Get StockOptionContractInfos Count：{(optionsResult.Data is not null ? optionsResult.Data.Count : 0)}...");
                        });
                    }

                    // Arbitrage contracts follow the same pattern, but this block logs no count.
                    if (isSupportArbitrage && (!_dataInited.TryGetValue(InitDataType.ArbitrageContractInfos, out updateTime) || (DateTime.Now - updateTime) >= CONTRACTINTERVAL))
                    {
                        taskArbitrageContractInfos = Task.Run(() =>
                        {
                            var arbitrageResult = GetArbitrageContractInfos();
                            if (arbitrageResult.IsError || arbitrageResult.Data == null || arbitrageResult.Data.Count == 0)
                            {
                                LogHelper.Trade.LogError($"GetArbitrageContractInfos Error：{arbitrageResult.ErrorMsg}...");
                            }
                            UpdateContractsDic(InitDataType.ArbitrageContractInfos, arbitrageResult.Data);
                            if (arbitrageResult.Data != null)
                                _dataInited[InitDataType.ArbitrageContractInfos] = DateTime.Now;
                        });
                    }

                    // Success here is judged by ErrorNo == 0, because
                    // GetInactiveContractInfosAsync stores its data in _dicQryInactiveInfos itself
                    // rather than returning a list for _dicTypeContracts.
                    if (!_dataInited.TryGetValue(InitDataType.InactiveContractInfos, out updateTime) || (DateTime.Now - updateTime) >= CONTRACTINTERVAL)
                    {
                        taskInactiveContractInfos = Task.Run(async () =>
                        {
                            var inactiveResult = await GetInactiveContractInfosAsync();
                            if (inactiveResult.ErrorNo == 0)
                                _dataInited[InitDataType.InactiveContractInfos] = DateTime.Now;
                        });
                    }

                    // The trade-contract list lands in _dicFuturesContractInfos inside
                    // GetTradeContractInfosAsync, and only ErrorNo decides whether the timestamp
                    // moves.
                    if (!_dataInited.TryGetValue(InitDataType.TradeContractInfos, out updateTime) || (DateTime.Now - updateTime) >= CONTRACTINTERVAL)
                    {
                        taskTradeContractInfos = Task.Run(async () =>
                        {
                            var tradeResult = await GetTradeContractInfosAsync();
                            if (tradeResult.ErrorNo == 0)
                                _dataInited[InitDataType.TradeContractInfos] = DateTime.Now;
                        });
                    }

                    // Each started task is awaited in turn. An exception from one jumps to the
                    // catch, and any tasks not yet awaited keep running without being observed.
                    if (taskFuturesContractInfos != null)
                    {
                        await taskFuturesContractInfos;
                    }
                    if (taskOptionContractInfos != null)
                    {
                        await taskOptionContractInfos;
                    }
                    if (taskArbitrageContractInfos != null)
                    {
                        await taskArbitrageContractInfos;
                    }
                    if (taskInactiveContractInfos != null)
                    {
                        await taskInactiveContractInfos;
                    }
                    if (taskTradeContractInfos != null)
                    {
                        await taskTradeContractInfos;
                    }
                    if (taskStockOptionContractInfos != null)
                    {
                        await taskStockOptionContractInfos;
                    }
                    if (taskStockContractInfos != null)
                    {
                        await taskStockContractInfos;
                    }

                    /* 合约匹配获取方案-临时尝试版，理想解决需要TAS提供新接口匹配 */
                    lock (LockObjDic)
                    {
                        // The flat list is rebuilt from every cached type, including lists from
                        // earlier runs that were not refreshed this time. Its order follows the
                        // dictionary's enumeration, and doing this under LockObjDic keeps it
                        // consistent with GetContracts.
                        ContractInfosFromQuotes.Clear();
                        foreach (var contraceListTmp in _dicTypeContracts.Values)
                        {
                            ContractInfosFromQuotes.AddRange(contraceListTmp);
                        }
                    }
                    // Returns true even if individual fetches logged errors, since those fetches
                    // caught their own exceptions.
                    return true;
                }
                catch (Exception ex)
                {
                    // Returning false here is what makes InitTradeContractInfosByQuotesAsync try a
                    // second time.
                    APMException.AddTradeExceptionAndLocal(ex, "QuerySupport.InitTradeContractInfos", ex.ToString() ?? "");
                    return false;
                }
                finally
                {
                    // The end message is logged on every path, even when the begin message was
                    // not, because begin is only logged when futures were stale.
                    LogHelper.Trade.LogInfo("InitTradeContractInfo end");
                }
            });
        }

        /// <summary>
        /// Returns the shared list instance that is stored for the type, and the lock covers only
        /// the lookup. The indexer throws KeyNotFoundException for a type that has never been
        /// stored, such as one not loaded yet or InactiveContractInfos.
        /// </summary>
        public static List<ContractInfo> GetContracts(InitDataType dateType)
        {
            lock (LockObjDic)
            {
                return _dicTypeContracts[dateType];
            }
        }

        private static void UpdateContractsDic(InitDataType dateType, List<ContractInfo> contractInfos)
        {
            // A null list means the fetch failed, and returning here keeps the previous data in
            // place.
            if (contractInfos == null)
                return;
            lock (LockObjDic)
            {
                _dicTypeContracts[dateType] = contractInfos;
            }
        }

        /// <summary>
        /// 获取期货合约信息
        /// </summary>
        /// <returns></returns>
        private static ResultInfo<List<ContractInfo>> GetFuturesContractInfos()
        {
            try
            {
                // Every futures code model is converted, and models whose conversion returns null,
                // for example those with an unknown variety, are dropped. Any exception yields
                // code -1 with null data, which leaves the cached futures list unchanged.
                var listCodeModels = CodeDBManager.GetCodeModelsByProductClass(ProductClass.Futures);
                var contractInfos = new List<ContractInfo>();

                listCodeModels.ForEach(codeModel =>
                {
                    var temp = ConvertCodelModelToContractInfo(codeModel, ProductClass.Futures);
                    if (temp is not null)
                    {
                        contractInfos.Add(temp);
                    }
                });

                // Code 0 is returned even when the list is empty, which the caller logs as an
                // error but still stores.
                return new ResultInfo<List<ContractInfo>>(0, "ok", contractInfos);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "QuerySupport.GetFuturesContractInfos", ex.ToString() ?? "");
                return new ResultInfo<List<ContractInfo>>(-1, "GetFuturesContractInfos has exception", null);
            }
        }

        /// <summary>
        /// 获取期权合约信息
        /// </summary>
        /// <returns></returns>
        private static ResultInfo<List<ContractInfo>> GetOptionContractInfos()
        {
            try
            {
                // Works the same way as the futures loader, but reads option code models and tags
                // them ProductClass.Option.
                var listCodeModels = CodeDBManager.GetCodeModelsByProductClass(ProductClass.Option);
                var contractInfos = new List<ContractInfo>();

                listCodeModels.ForEach(codeModel =>
                {
                    var temp = ConvertCodelModelToContractInfo(codeModel, ProductClass.Option);
                    if (temp is not null)
                    {
                        contractInfos.Add(temp);
                    }
                });

                return new ResultInfo<List<ContractInfo>>(0, "ok", contractInfos);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "QuerySupport.GetOptionContractInfos", ex.ToString() ?? "");
                return new ResultInfo<List<ContractInfo>>(-1, "GetOptionContractInfos has exception", null);
            }
        }

        /// <summary>
        /// 获取股票期权合约信息
        /// </summary>
        /// <returns></returns>
        private static ResultInfo<List<ContractInfo>> GetStockOptionContractInfos()
        {
            try
            {
                // Reads stock-option code models, which ConvertCodelModelToContractInfo sizes from
                // each model's own TradeAmount.
                var listCodeModels = CodeDBManager.GetCodeModelsByProductClass(ProductClass.StockOption);
                var contractInfos = new List<ContractInfo>();

                listCodeModels.ForEach(codeModel =>
                {
                    var temp = ConvertCodelModelToContractInfo(codeModel, ProductClass.StockOption);
                    if (temp is not null)
                    {
                        contractInfos.Add(temp);
                    }
                });

                return new ResultInfo<List<ContractInfo>>(0, "ok", contractInfos);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "QuerySupport.GetStockOptionContractInfos", ex.ToString() ?? "");
                return new ResultInfo<List<ContractInfo>>(-1, "GetStockOptionContractInfos has exception", null);
            }
        }

        /// <summary>
        /// 获取股票合约信息
        /// </summary>
        /// <returns></returns>
        private static ResultInfo<List<ContractInfo>> GetStockContractInfos()
        {
            try
            {
                // Stock models skip the variety lookup in ConvertCodelModelToContractInfo, so an
                // unknown variety does not drop a stock.
                var listCodeModels = CodeDBManager.GetCodeModelsByProductClass(ProductClass.Stock);
                var contractInfos = new List<ContractInfo>();

                listCodeModels.ForEach(codeModel =>
                {
                    var temp = ConvertCodelModelToContractInfo(codeModel, ProductClass.Stock);
                    if (temp is not null)
                    {
                        contractInfos.Add(temp);
                    }
                });

                return new ResultInfo<List<ContractInfo>>(0, "ok", contractInfos);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "QuerySupport.GetStockContractInfos", ex.ToString() ?? "");
                return new ResultInfo<List<ContractInfo>>(-1, "GetStockContractInfos has exception", null);
            }
        }

        /// <summary>
        /// 获取套利合约信息
        /// </summary>
        /// <returns></returns>
        private static ResultInfo<List<ContractInfo>> GetArbitrageContractInfos()
        {
            try
            {
                // Works the same way for arbitrage code models, and a failure returns null data so
                // the cached arbitrage list stays.
                var listCodeModels = CodeDBManager.GetCodeModelsByProductClass(ProductClass.Arbitrage);
                var contractInfos = new List<ContractInfo>();

                listCodeModels.ForEach(codeModel =>
                {
                    var temp = ConvertCodelModelToContractInfo(codeModel, ProductClass.Arbitrage);
                    if (temp is not null)
                    {
                        contractInfos.Add(temp);
                    }
                });

                return new ResultInfo<List<ContractInfo>>(0, "ok", contractInfos);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "QuerySupport.GetArbitrageContractInfos", ex.ToString() ?? "");
                return new ResultInfo<List<ContractInfo>>(-1, "GetArbitrageContractInfos has exception", null);
            }
        }

        /// <summary>
        /// Copies the identity fields straight from the code model. For every class except Stock,
        /// it also requires a VarietyManager entry for the model's VarietyCode and returns null
        /// without one. Stocks therefore keep the default PricStep, Lots and Exchange.
        /// </summary>
        public static ContractInfo? ConvertCodelModelToContractInfo(CodeModel codeModel, ProductClass productClass = ProductClass.Futures)
        {
            try
            {
                ContractInfo contractInfo = new ContractInfo();
                contractInfo.Symbol = codeModel.TradeCode;
                contractInfo.ProductClass = productClass;
                contractInfo.ContractName = codeModel.Name;
                contractInfo.Code = codeModel.Code;
                contractInfo.MarketCode = codeModel.MarketCode;
                contractInfo.DisplayCode = codeModel.DisplayCode;
                contractInfo.VarietyCode = codeModel.VarietyCode;

                // Only non-stock products need the price step, lot size and exchange that come
                // from variety data.
                if (productClass != ProductClass.Stock)
                {
                    if (!VarietyManager.VarietyInfos.TryGetValue(codeModel.VarietyCode, out var varietyInfo) || productClass == ProductClass.Stock)
                    {
                        return null;
                    }

                    // 期权特殊处理
                    if (productClass == ProductClass.StockOption)
                    {
                        //日频行情中提供大部分期权的最小变动价位
                        contractInfo.PricStep = varietyInfo.PriceStep; //最小变动价位 anyprice
                        //期权的委托单位
                        contractInfo.Lots = codeModel.TradeAmount * varietyInfo.BidUnit;//委托单位 bigint
                        // Stock options take their lot size from the code model's own TradeAmount
                        // times the variety's BidUnit, because the unit can differ per contract.
                        contractInfo.Exchange = varietyInfo.Market;
                    }
                    else
                    {
                        // Other classes compute their lot size from the variety alone. For
                        // example, a TradeUnit of 10 and a BidUnit of 1 give Lots 10.
                        contractInfo.PricStep = varietyInfo.PriceStep; //最小变动价位 anyprice
                        contractInfo.Lots = varietyInfo.TradeUnit * varietyInfo.BidUnit;//委托单位 bigint
                        contractInfo.Exchange = varietyInfo.Market;
                    }
                }

                return contractInfo;
            }
            catch (Exception ex)
            {
                // Any exception, including one from a null codeModel, is reported and turns into a
                // null result.
                APMException.AddTradeExceptionAndLocal(ex, "QuerySupport.ConvertSecurityToContractInfo", ex.ToString() ?? "");
                return null;
            }
        }

        /// <summary>
        /// Clears the cache before the request, so until the response is processed
        /// GetFuturesContractExpiredate returns null for every symbol.
        /// </summary>
        private static async Task<ResultInfo<Dictionary<string, FutureTradeContract>>> GetTradeContractInfosAsync()
        {
            _dicFuturesContractInfos.Clear();

            try
            {
                var content = await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.ContractExpirationDate));
                if (!string.IsNullOrEmpty(content))
                {
                    var wr = JsonHelper.DeserializeObjectByString<WebResult<FutureTradeContract>>(content);
                    // Entries are stored only when code is "0" and data is present. Otherwise the
                    // cache stays empty while the method still reports ErrorNo 0.
                    if (wr.code == "0" && wr.data != null)
                    {
                        wr.data.ForEach(o =>
                        {
                            // CZCE contract codes are rewritten to the Code_F InstrumentId form,
                            // the same form ProcessCZCEContractInfoToThreeNumber produces, so
                            // lookups by that form match. A code that fails to parse skips only
                            // this item, because the return exits the lambda.
                            if (o.MarketCode == "CZCE")
                            {
                                Code_F? code = new Code_F(o.ContractCode, GetExchangeByMarketCode(o.MarketCode));
                                if (code.IsBad)
                                {
                                    return;
                                }
                                o.ContractCode = code.InstrumentId;
                            }
                            // A later entry with the same contract code overwrites the earlier
                            // one.
                            _dicFuturesContractInfos[o.ContractCode] = o;
                        });
                    }
                }
            }
            catch (Exception)
            {
                // On an exception the cache keeps whatever entries were added before the failure,
                // and the -1 result leaves the refresh timestamp unchanged.
                return new ResultInfo<Dictionary<string, FutureTradeContract>>(-1, "获取交易合约数据失败", null);
            }
            // Returns the live shared dictionary, not a snapshot of it.
            return new ResultInfo<Dictionary<string, FutureTradeContract>>(0, "ok", _dicFuturesContractInfos);
        }

        private static async Task<ResultInfo<Dictionary<string, bool>>> GetInactiveContractInfosAsync()
        {
            // Clearing first drops the true entries from the last fetch and the false entries
            // cached by IsInactive, so every code is treated as active until this fetch completes.
            _dicQryInactiveInfos.Clear();

            try
            {
                var content = await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.InactiveContractInfo));
                if (!string.IsNullOrEmpty(content))
                {
                    var rsp = JsonHelper.DeserializeObjectByString<InactiveContractInfoRsp>(content);
                    // Every listed contract code is stored as true. A null data array throws
                    // inside the try and turns into the -1 result.
                    foreach (var item in rsp.data)
                    {
                        _dicQryInactiveInfos[item.contract_code] = true;
                    }
                }
            }
            catch (Exception)
            {
                return new ResultInfo<Dictionary<string, bool>>(-1, "获取不活跃合约失败", null);
            }
            return new ResultInfo<Dictionary<string, bool>>(0, "ok", _dicQryInactiveInfos);
        }

        public static bool IsInactive(string symbol, Market market)
        {
            // Resolves the symbol through CodeDB first, so a symbol without a code model is
            // reported as active and is not cached.
            var codeModel = CodeDBManager.GetCodeModel(symbol, market);
            if (codeModel == null)
                return false;
            //is info exist
            if (_dicQryInactiveInfos.ContainsKey(codeModel.Code))
                return _dicQryInactiveInfos[codeModel.Code];
            if (_dicQryInactiveInfos.ContainsKey(codeModel.DisplayCode))
                return _dicQryInactiveInfos[codeModel.DisplayCode];
            _dicQryInactiveInfos.Add(codeModel.Code, false); // 未取到记录 置为非非活跃 防止每拿一次都查询CodeDB
            return false;
        }

        /// <summary>
        /// Looks up the raw symbol directly, without CodeDB, and a symbol absent from the cache
        /// counts as active.
        /// </summary>
        public static bool IsInactiveContract(string symbol)
        {
            var inactive = false;
            return _dicQryInactiveInfos.TryGetValue(symbol, out inactive) && inactive;
        }

        public static FutureTradeContract? GetFuturesContractExpiredate(string symbol)
        {
            // Keys are contract codes as stored by GetTradeContractInfosAsync, so CZCE symbols
            // must be in InstrumentId form to be found.
            if (_dicFuturesContractInfos.ContainsKey(symbol))
            {
                return _dicFuturesContractInfos[symbol];
            }
            return null;
        }

        public static async Task<Dictionary<string, DateTime>> GetOptionExpireDay(List<Code_F> symbols)
        {
            // A null or empty input returns the current cache without making any request.
            if (symbols == null || symbols.Count == 0)
                return _dicOptionExpireDay;
            Dictionary<Security, Code_F?> dicSC = new Dictionary<Security, Code_F?>();
            List<Security> securities = new List<Security>();
            symbols?.ForEach(o =>
            {
                // Only symbols that convert to a valid Security on an option market are requested.
                // dicSC remembers the first Code_F per Security so each answer can be stored under
                // that symbol's InstrumentId.
                var temp = ConvertSymbolToSecurity(o.InstrumentId, o.Exchange);
                if (!Model.Security.IsNullOrBad(temp))
                {
                    if (temp.Market.IsOption())
                    {
                        // securities can hold the same Security twice when two symbols convert to
                        // it, while dicSC keeps only the first symbol.
                        securities.Add(temp);
                        if (!dicSC.ContainsKey(temp))
                        {
                            dicSC.Add(temp, o);
                        }
                    }
                }
            });

            // Requests only the two expiry fields for all collected securities in one call, and a
            // null reply is handled by the null checks below.
            var dictionaryList = await ServiceLocator.GetService<Interface.Quote.IQuoteDataCore>().RequestRealtimeV2(securities, _expireDayField);
            foreach (var security in securities)
            {
                if (dictionaryList?.data != null && dictionaryList.data.ContainsKey(security))
                {
                    var temp = dictionaryList.data[security];
                    if (temp != null)
                    {
                        // A security is updated only when the reply carries both fields as keys,
                        // even if one of them is empty.
                        if (temp.Keys.Contains(QuoteFields.option_expire_day) && temp.Keys.Contains(QuoteFields.option_exercise_day))
                        {
                            // Uses the expire day unless it is empty, in which case it falls back
                            // to the exercise day.
                            string strTemp = string.IsNullOrEmpty(temp[QuoteFields.option_expire_day]?.ToString()) ?
                                temp[QuoteFields.option_exercise_day].ValueAsString() :
                                temp[QuoteFields.option_expire_day].ValueAsString();
                            // The value must be in yyyyMMdd form. When parsing fails, dtTemp is
                            // DateTime.MinValue and that value is still stored.
                            DateTime.TryParseExact(strTemp, "yyyyMMdd", null, DateTimeStyles.None, out var dtTemp);
                            // Updates the entry if it exists and adds it otherwise, keyed by the
                            // InstrumentId of the Code_F that produced this Security.
                            if (_dicOptionExpireDay.Keys.Contains(dicSC[security].InstrumentId))
                            {
                                _dicOptionExpireDay[dicSC[security].InstrumentId] = dtTemp;
                            }
                            else
                            {
                                _dicOptionExpireDay.Add(dicSC[security].InstrumentId, dtTemp);
                            }
                        }
                    }
                }
            }

            // Returns the whole shared cache, including symbols resolved by earlier calls.
            return _dicOptionExpireDay;
        }

        public static DateTime GetOptionExpireDayBySymbol(string symbol)
        {
            if (_dicOptionExpireDay.TryGetValue(symbol, out var expireDay))
            {
                return expireDay;
            }

            // DateTime.MinValue stands both for a symbol never resolved and for a date that failed
            // to parse.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Unlike ConvertCodelModelToContractInfo, this method starts from a Security, drops
        /// securities that SecurityHelper.IsNeedFilterSecurity flags, and finds the variety through
        /// the CodeDB model for the code and market. It returns null whenever no variety is found.
        /// </summary>
        public static ContractInfo ConvertSecurityToContractInfo(Security security, ProductClass productClass = ProductClass.Futures)
        {
            try
            {
                if (Security.IsNullOrBad(security))
                    return null;
                if (SecurityHelper.IsNeedFilterSecurity(security))
                    return null;

                ContractInfo contractInfo = new ContractInfo();
                var symbol = contractInfo.Symbol = security.Code.ToString();
                contractInfo.ProductClass = productClass;

                var varietyCode = string.Empty;
                // varietyCode stays empty when CodeDB has no model for this code and market.
                var codeModel = CodeDBManager.GetCodeModel(symbol, security.Market);
                if (codeModel != null)
                {
                    varietyCode = codeModel.VarietyCode;
                }

                if (VarietyManager.VarietyInfos.TryGetValue(varietyCode, out var varietyInfo))
                {
                    // The Chinese name is filled only when the symbol parses on the variety's
                    // exchange, while Lots still comes from GetTradeCoefficient with that same
                    // code.
                    var code = new Code_F(contractInfo.Symbol, varietyInfo.Market);
                    if (!code.IsBad)
                    {
                        contractInfo.ContractName = code.GetChineseName();
                    }
                    contractInfo.PricStep = varietyInfo.PriceStep;
                    contractInfo.Lots = VarietyManager.GetTradeCoefficient(code);
                    contractInfo.Exchange = varietyInfo.Market;
                    // For CZCE the symbol is replaced by the InstrumentId form before the contract
                    // is returned.
                    ProcessCZCEContractInfoToThreeNumber(contractInfo);
                    return contractInfo;
                }
                return null;
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "QuerySupport.ConvertSecurityToContractInfo", ex.ToString() ?? "");
                return null;
            }
        }

        /// <summary>
        /// Returns the prefix before the first digit. For example, "ab12" gives "ab", a string with
        /// no digits is returned whole, and one that starts with a digit gives an empty string.
        /// Null input is not accepted.
        /// </summary>
        public static string GetTypeByOptionSymbol(string optionSymbol)
        {
            string type = string.Empty;
            foreach (var ch in optionSymbol)
            {
                if (ch >= '0' && ch <= '9')
                    break;
                type += ch;
            }
            return type;
        }

        private static void ProcessCZCEContractInfoToThreeNumber(ContractInfo contractInfo)
        {
            // Only CZCE contracts are rewritten, and a symbol that does not parse is left
            // unchanged.
            if (contractInfo != null && contractInfo.Exchange == Exchange_F.CZCE)
            {
                var code = new Code_F(contractInfo.Symbol, contractInfo.Exchange);
                if (!code.IsBad)
                {
                    contractInfo.Symbol = code.InstrumentId;
                }
            }
        }

        public static async Task<List<CompanyInfo>> LoadCompanyInfo()
        {
            try
            {
                // Clears the current list before fetching, so an empty response or an exception
                // leaves CompanyInfos empty rather than stale.
                CompanyInfos.Clear();
                var content = await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.UrlCompanyInfo));
                if (!string.IsNullOrEmpty(content))
                {
                    // A body that fails to deserialize, or one that has no data, leaves an empty
                    // list rather than null.
                    CompanyInfos = JsonHelper.DeserializeObjectByString<WebResult<CompanyInfo>>(content)?.data ?? new List<CompanyInfo>();
                }
                return CompanyInfos;
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("LoadCompanyInfo: " + ex.ToString());
                return CompanyInfos;
            }
        }

        /// <summary>
        /// Does all its work synchronously and returns a completed Task. It first loads the option
        /// kind list used by GetStockIndexExchange and GetCFFEXOptionTarget, then rebuilds
        /// OptionCodes with one entry per option code model.
        /// </summary>
        public static Task LoadOptionCodesByMarketAsync()
        {
            // Clearing first means a second call replaces the mapping instead of duplicating its
            // entries.
            OptionCodes.Clear();
            LoadQuoteOptionList();
            foreach (var codeModel in CodeDBManager.GetCodeModelsByProductClass(ProductClass.Option))
            {
                var optionCode = new JALSAVANOptionCode();
                optionCode.JALSAVANCode = codeModel.Code;
                optionCode.JALSAVANMarket = codeModel.MarketCode;
                optionCode.TradeCode = codeModel.TradeCode;
                OptionCodes.Add(optionCode);
            }
            return Task.CompletedTask;
        }

        public static void LoadQuoteOptionList()
        {
            OptionKindClass.Getinstance().GetOptionKindList();
        }

        /// <summary>
        /// Prefers the variety's exchange and falls back to parsing the model's MarketCode. It
        /// returns NONE when CodeDB has no model for the code and market.
        /// </summary>
        public static Exchange_F GetExchange_F(string code, Market market)
        {
            var exchange = Exchange_F.NONE;
            var codeModel = CodeDBManager.GetCodeModel(code, market);
            if (codeModel != null)
            {
                exchange = VarietyManager.VarietyInfos.TryGetValue(codeModel.VarietyCode, out var varietyInfo)
                    ? varietyInfo.Market
                    : GetExchangeByMarketCode(codeModel.MarketCode);
            }
            return exchange;
        }
        /// <summary>
        /// 获取股指期权所属交易市场
        /// </summary>
        /// <returns></returns>
        public static Exchange_F GetStockIndexExchange(string stockCode)
        {
            // Takes the first option kind whose link_code equals the stock code, from the list
            // that LoadQuoteOptionList asks the same OptionKindClass instance to load.
            var option = OptionKindClass.Getinstance().OptionKinds.Find(x => { return x.link_code == stockCode; });
            if (option == null)
            {
                return Exchange_F.NONE;
            }

            return GetExchangeByMarketCode(option.market_code);
        }

        public static Code_F GetCFFEXOptionTarget(string varietyCode)
        {
            // Matches the option kind by link_name and returns Code_F.BadValue when none matches.
            // Otherwise it returns the linked underlying code on that kind's exchange.
            var option = OptionKindClass.Getinstance().OptionKinds.Find(x => x.link_name == varietyCode);
            if (option == null)
                return Code_F.BadValue;

            var exchange = GetExchangeByMarketCode(option.market_code);
            return new Code_F(option.link_code, exchange);
        }

        /// <summary>
        /// 通过市场名称获取市场枚举
        /// </summary>
        /// <returns></returns>
        public static Exchange_F GetExchangeByMarketCode(string marketName)
        {
            // The name is resolved in order: a MarketStockDic key, then NONE for an empty name,
            // then an Exchange_F member name (matched case-sensitively by Enum.IsDefined), then a
            // futures market name, then an option market name, and finally NONE. For example,
            // "DCE" parses straight to DCE.
            var exchange = Exchange_F.NONE;
            foreach (var v in MarketStockDic)
            {
                if (v.Key == marketName)
                {
                    return MarketStockDic[v.Key];
                }
            }
            if (string.IsNullOrEmpty(marketName))
                return exchange;
            // Enum.IsDefined with a string checks member names only, so a numeric string does not
            // parse here.
            if (Enum.IsDefined(typeof(Exchange_F), marketName))
                return (Exchange_F)Enum.Parse(typeof(Exchange_F), marketName);
            // INE shares the Shanghai market codes with SHFE; those resolve to SHFE.
            foreach (var v in MarketFutDic)
            {
                if (v.Value == marketName && v.Key != Exchange_F.INE)
                    return v.Key;
            }
            // Option market names follow the same INE rule, so SHOption resolves to SHFE.
            foreach (var v in MarketOptionDic)
            {
                if (v.Value.Contains(marketName) && v.Key != Exchange_F.INE)
                    return v.Key;
            }
            return exchange;
        }

        public static async Task InitCompany()
        {
            // An empty company list makes ConvertCompany throw, and that exception propagates out
            // of InitCompany because the throw sits before ConvertCompany's try.
            ConvertCompany(await GetCompanies().ConfigureAwait(false));
        }

        private static void ConvertCompany(List<ServerCompany> serverCompanies)
        {
            // The throw sits outside the try so it reaches the caller instead of being logged and
            // swallowed.
            if (serverCompanies == null || !serverCompanies.Any())
            {
                throw new Exception("期货公司不能为空");
            }
            try
            {
                List<ICompany> lstCompany = new List<ICompany>();
                foreach (var serverCompany in serverCompanies)
                {
                    // Companies that are not to be shown are skipped entirely, together with all
                    // their counters.
                    if (!serverCompany.IsShow()) continue;
                    // When company_id repeats, the first visible company wins and later duplicates
                    // are ignored.
                    if (!lstCompany.Any(f => f.CompanyID.Equals(serverCompany.company_id)))
                    {
                        // Category is the uppercased first spelling of the company name's first
                        // character. An empty name makes First() throw, which is caught below and
                        // leaves CompanyCollection.Companies unchanged.
                        var category = PinYinClass.GetFirstSpell(serverCompany.company_name.First().ToString());
                        var company = new Company
                        {
                            CompanyName = serverCompany.company_name,
                            CompanyID = serverCompany.company_id,
                            Category = category.ToUpper(),
                            AppID = serverCompany.app_id
                        };
                        company.CounterList = new List<Counter>();
                        if (serverCompany.counter_list != null && serverCompany.counter_list.Any())
                        {
                            // Counters are ordered by sort_id and then counter_id, and the sorted
                            // list is written back onto the server object.
                            serverCompany.counter_list = serverCompany.counter_list.OrderBy(r => r.sort_id).ThenBy(r => r.counter_id).ToList();
                            foreach (var serverCounter in serverCompany.counter_list)
                            {
                                if (!serverCounter.IsShow()) continue;
                                var counterId = serverCounter.counter_id;
                                var counter = new Counter
                                {
                                    CounterID = counterId,
                                    CounterName = serverCounter.counter_name,
                                    AuthCode = serverCounter.auth_code,
                                    BrokerID = serverCounter.broker_id,
                                    AuthFile = serverCounter.file_name_with_extension,
                                    EntrustWay = serverCounter.entrust_way,
                                    Extension = JsonHelper.DeserializeObjectByString<CounterEx>(serverCounter.extension),
                                    OutCounterID = serverCounter.wt_id,
                                    OutCompanyID = serverCompany.qs_id,
                                    CertFile = serverCounter.cert_file_key,
                                };
                                // CounterType is set only when counter_type names a CounterType
                                // member, and otherwise keeps its default.
                                if (Enum.TryParse<CounterType>(serverCounter.counter_type, out var counterType))
                                    counter.CounterType = counterType;

                                // counter.ApiInfos is assigned only when gateway_list is non-null,
                                // and gateways are ordered by sort_id and then gateway_id.
                                if (serverCounter.gateway_list != null)
                                {
                                    serverCounter.gateway_list = serverCounter.gateway_list.OrderBy(r => r.sort_id).ThenBy(r => r.gateway_id).ToList();
                                    counter.ApiInfos = new List<ApiInfo>();
                                    foreach (var serverApiInfo in serverCounter.gateway_list)
                                    {
                                        if (!serverApiInfo.IsShow()) continue;
                                        {
                                            var apiInfo = new ApiInfo
                                            {
                                                ApiID = serverApiInfo.gateway_id,
                                                ApiName = serverApiInfo.gateway_name,
                                                TradeIP = serverApiInfo.trade_ip,
                                                QuoteIP = serverApiInfo.quote_ip,
                                                QueryIp = serverApiInfo.query_ip,
                                                DisplayIP = serverApiInfo.display_ip,
                                            };
                                            // IsFens is set only when is_fens parses as a boolean.
                                            if (bool.TryParse(serverApiInfo.is_fens, out var isFens))
                                            {
                                                apiInfo.IsFens = isFens;
                                            }
                                            counter.ApiInfos.Add(apiInfo);
                                        }
                                    }
                                }

                                company.CounterList.Add(counter);
                            }
                        }
                        lstCompany.Add(company);
                    }
                }
                // The collection is published once, after every company has converted. Any
                // exception before this point keeps the previous collection.
                CompanyCollection.Companies = lstCompany;
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"Load New Company Failed: [{ex}]");
            }
        }

        public async static Task<List<ServerCompany>> GetCompanies()
        {
            List<ServerCompany> list = null;
            try
            {
                List<ServerCompany> companies;
                bool isNeedGetCompaniesFromWeb = false;
                // Compares the locally stored company version with the remote one. A mismatch, or
                // one side null and the other not, sets the flag passed to
                // GetFuturesCompaniesAsync along with the remote version.
                var version = await FuturesDataBackupManager.Instance.QueryAsync(FuturesDataType.COMPANYVERSION.ToString()).ConfigureAwait(false);
                var remoteVersion = await FuturesWebDataHelper.GetFuturesVersionAsync().ConfigureAwait(false);
                if (!string.Equals(version, remoteVersion))
                {
                    LogHelper.Trade.LogInfo($"localVersion:{version}, remoteVersion:{remoteVersion}, Get All Companies");
                    isNeedGetCompaniesFromWeb = true;
                }
                list = await FuturesWebDataHelper.GetFuturesCompaniesAsync(HttpEndpoints.Resolve(UrlType.UrlFuturesCompanyDetail), isNeedGetCompaniesFromWeb, remoteVersion).ConfigureAwait(false);
                companies = list;
                return companies;
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError(ex.ToString());
                // After any failure, the method fetches again with the web fetch forced and an
                // empty version, and an exception from this call propagates to the caller.
                return await FuturesWebDataHelper.GetFuturesCompaniesAsync(HttpEndpoints.Resolve(UrlType.UrlFuturesCompanyDetail), true, "").ConfigureAwait(false);
            }
        }

        public static async Task<bool> LoadAuthFile(string fileKey)
        {
            // An empty key means there is no file to load, which counts as success.
            if (string.IsNullOrEmpty(fileKey)) return true;
            var saveDir = ServiceBasePaths.GetInstallPath("dat");
            // The auth file is saved under the install "dat" folder with the key as its name. An
            // existing file is accepted without checking its MD5.
            if (File.Exists(Path.Combine(saveDir, fileKey)))
                return true;
            return await DownloadFile(fileKey, saveDir, true).ConfigureAwait(false);
        }
        public static async Task<bool> LoadCertFile(string fileKey, string companyID, string certAddress)
        {
            if (string.IsNullOrEmpty(fileKey)) return true;
            if (string.IsNullOrWhiteSpace(certAddress))
                return false;
            // The first three characters of certAddress pick the certificate type, so certAddress
            // must be at least three characters long, and only the three listed prefixes are
            // accepted.
            var certType = certAddress.Substring(0, 3);
            string regexDirName = "{0}data{1}";
            if (certType == "smk" || certType == "smi" || certType == "sms")
            {
                regexDirName = string.Format(regexDirName, certType, companyID);
                var saveDir = ServiceBasePaths.GetCertDownloadDir(certType, companyID);
                //证书已存在
                if (Directory.Exists(saveDir) && Directory.GetFiles(saveDir).Length != 0)
                    return true;
                // Certificates keep the server's file name, because useKeyAsName is false.
                return await DownloadFile(fileKey, saveDir).ConfigureAwait(false);
            }
            return false;
        }

        private static async Task<bool> DownloadFile(string fileKey, string filePath, bool useKeyAsName = false)
        {
            try
            {
                // Fetches the metadata first, because both the file name and the expected MD5 are
                // required before downloading.
                var webFileInfo = await GetWebFileInfo(fileKey);
                if (webFileInfo == null || string.IsNullOrEmpty(webFileInfo.file_name) ||
                    string.IsNullOrEmpty(webFileInfo.file_md5)) return false;

                // Auth files use the key as their name, while certificates use the server-supplied
                // file_name.
                var fileFullName = Path.Combine(filePath, useKeyAsName ? fileKey : webFileInfo.file_name);
                // Refuses any name that resolves outside filePath. For example, a file_name
                // starting with ".." that points into the parent folder is rejected before
                // anything is written.
                if (!IsPathInsideDirectory(filePath, fileFullName))
                {
                    LogHelper.Trade.LogError("File:" + fileKey + " invalid file name");
                    return false;
                }
                // An existing file counts as success and is not re-verified.
                if (File.Exists(fileFullName))
                    return true;
                var fileByteArray = await HttpHelper.GetBytesAsync(HttpEndpoints.Resolve(UrlType.UrlFileInfoDownloadV2, fileKey));
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                // FileMode.Create truncates any file that appeared after the existence check.
                using (var fs = new FileStream(fileFullName, FileMode.Create))
                {
                    fs.Write(fileByteArray, 0, fileByteArray.Length);
                }

                // The hash comparison ignores case. On a mismatch the written file is deleted, so
                // a later call downloads it again.
                if (!string.Equals(Md5Helper.GetMD5HashFromFile(fileFullName), webFileInfo.file_md5, StringComparison.OrdinalIgnoreCase))
                {
                    LogHelper.Trade.LogError("File:" + fileKey + " MD5 failed");
                    File.Delete(fileFullName);
                    return false;
                }
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "QuerySupport.DownloadFile", ex.ToString());
                return false;
            }
            return true;
        }

        private static bool IsPathInsideDirectory(string baseDir, string path)
        {
            // Appending a separator to the normalized base stops a sibling such as "data" from
            // matching a base of "dat". The length check rejects a path equal to the base folder
            // itself, and an empty base means the current directory.
            var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && fullPath.Length > basePath.Length;
        }

        private static async Task<FutureWebFileInfo> GetWebFileInfo(string fileKey)
        {
            try
            {
                // Returns null for an empty body, an unparsable body, a code other than "0",
                // missing data or any exception, and DownloadFile treats each of these as failure.
                var json = await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.UrlGetFileInfo, fileKey));
                if (string.IsNullOrEmpty(json))
                {
                    LogHelper.Trade.LogError("GetWebFileInfo is null:" + fileKey);
                    return null;
                }
                var fileInfo = JsonHelper.DeserializeObjectByString<FutureWebFileRsp>(json);
                if (fileInfo == null)
                {
                    LogHelper.Trade.LogError("GetWebFileInfo is null:" + fileKey);
                    return null;
                }
                if (fileInfo.code != "0" || fileInfo.data == null)
                {
                    LogHelper.Trade.LogError("GetWebFileInfo error:" + fileKey + " " + fileInfo.code);
                    return null;
                }
                return fileInfo.data;
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "QuerySupport.GetFileInfo", ex.ToString());
            }
            return null;
        }

        public static string GetExchangeCode(Security security)
        {
            string strCode = string.Empty;
            if (Model.Security.IsGood(security) && security.Market.IsOption())
            {
                // Translates an option Security's JALSAVAN code back to its trade code through
                // OptionCodes. It returns an empty string for non-option securities or codes not
                // in the map.
                var option = OptionCodes.Find(x => x.JALSAVANCode.Equals(security.Code.ToString()));
                if (option != null)
                {
                    strCode = option.TradeCode;
                }
            }
            return strCode;
        }

        #region THS交易接口数据转换
        public static string GetJALSAVANCode(Code_F code)
        {
            if (code.IsBad) return string.Empty;
            // A code model's Code is used whenever one exists. Otherwise options are mapped from
            // InstrumentId through OptionCodes, and everything else keeps its display code.
            if (code.CodeModel != null) return code.CodeModel.Code;

            string strCode = code.DisplayCode;
            if (code.ProductClass == ProductClass.Option)
            {
                var option = OptionCodes.Find(x => x.TradeCode.Equals(code.InstrumentId));
                if (option != null)
                {
                    strCode = option.JALSAVANCode;
                }
            }
            return strCode;
        }

        public static string GetJALSAVANMarket(Code_F code)
        {
            // Returns an empty string when the code is bad or has no code model.
            if (code.IsBad || code.CodeModel == null) return string.Empty;
            return code.CodeModel?.MarketCode ?? null;
        }

        public static bool GetJALSAVANMarketCode(ContractInfo contractInfo, out string jalsavanMarket, out string jalsavanCode)
        {
            jalsavanMarket = string.Empty;
            jalsavanCode = string.Empty;
            // An empty MarketCode fails at once. Otherwise the method succeeds only when both the
            // market and the code are non-whitespace.
            if (string.IsNullOrEmpty(contractInfo.MarketCode))
                return false;
            jalsavanCode = contractInfo.Code;
            jalsavanMarket = contractInfo.MarketCode;
            return !string.IsNullOrWhiteSpace(jalsavanMarket) && !string.IsNullOrWhiteSpace(jalsavanCode);
        }

        public static bool GetJALSAVANMarketCode(Code_F code, out string jalsavanMarket, out string jalsavanCode)
        {
            jalsavanMarket = string.Empty;
            jalsavanCode = string.Empty;
            // Reads the market and code from the Code_F's code model, and returns false when the
            // code is bad or has no model.
            if (code.IsBad || code.CodeModel == null) return false;
            jalsavanCode = code.CodeModel.Code;
            jalsavanMarket = code.CodeModel.MarketCode;
            return !string.IsNullOrWhiteSpace(jalsavanMarket) && !string.IsNullOrWhiteSpace(jalsavanCode);
        }

        public static bool IsMainContract(ContractInfo contractInfo)
        {
            // Builds a Security from the contract's market and code and asks MainContractClass
            // whether it is a main contract. Any conversion failure answers false.
            if (contractInfo == null)
                return false;
            //转换 
            if (GetJALSAVANMarketCode(contractInfo, out var jalsavanMarket, out var jalsavanCode))
            {
                var security = new Model.Security(jalsavanMarket, jalsavanCode);
                return MainContractClass.Getinstance().IsMainContract(security);
            }
            return false;
        }

        public static bool IsMainContract(Code_F code)
        {
            // Works the same way as the ContractInfo overload, but starts from a Code_F that must
            // have a code model.
            if (code == null || code.IsBad)
                return false;
            //转换 
            if (GetJALSAVANMarketCode(code, out var jalsavanMarket, out var jalsavanCode))
            {
                var security = new Model.Security(jalsavanMarket, jalsavanCode);
                return MainContractClass.Getinstance().IsMainContract(security);
            }
            return false;
        }
        #endregion
        //JALSAVAN--------------END

    }
}
